using System;

namespace DorviLin
{
	/// <summary>Where and as what a client joins the service: the port is EVVIREL_SERVICE_PORT, else 47150.</summary>
	public class AppConfig
	{
		public int port = int.TryParse(Environment.GetEnvironmentVariable("EVVIREL_SERVICE_PORT"), out var p) ? p : 47150;
		public string kind = AppCommon.KindCad;
	}
}
