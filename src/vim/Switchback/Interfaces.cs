namespace vim.Switchback
{
	/// <summary>An app that a viewer can switch back to: it shows what a viewer request names.</summary>
	public interface ISwitchbackSupporter
	{
		PlainResponse From3d(From3d_Request request);
		PlainResponse FromIssue(From3d_Request request);
		PlainResponse FromClash(FromClash_Request request);
		PlainResponse From2d(From2d_Request request);
	}

	/// <summary>A switchback supporter that can stop a running switchback, so a new one replaces it.</summary>
	public interface ISwitchbackCancellable
	{
		void Cancel();
	}

	/// <summary>Gives the transform between the exported scene and the model for a positioning.</summary>
	public interface ITransformProviderSupporter
	{
		GetTransform_Response GetTransformForPositioning(GetTransform_Request request);
	}

	/// <summary>Marks the client that receives switchback requests.</summary>
	public interface ISwitchbackReceiver
	{
	}

	/// <summary>Marks the client that receives transform requests.</summary>
	public interface ITransformProviderReceiver
	{
	}
}
