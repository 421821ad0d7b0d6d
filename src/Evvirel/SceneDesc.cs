using Bentley.DgnPlatformNET;

namespace Evvirel
{
	/// <summary>
	/// The scene's units: metres. A model's sub-unit is the millimetre, so m_scale is the sub-units
	/// per scene unit and data.scale the scene units per UOR (1 / (UorPerSub * m_scale)).
	/// </summary>
	public class SceneDesc
	{
		public readonly vim.SceneDescData data;
		public readonly double m_scale = 1000;

		public SceneDesc(DgnModel model)
		{
			data = new vim.SceneDescData { scale = 1 / (model.GetModelInfo().UorPerSub * m_scale) };
		}
	}
}
