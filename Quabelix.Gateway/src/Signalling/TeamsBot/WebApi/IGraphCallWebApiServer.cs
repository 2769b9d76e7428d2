using System;

namespace Quabelix.Gateway.Signalling.TeamsBot.WebApi
{
	public interface IGraphCallWebApiServer
	{
		Uri CallControlNotificationCallbackUrl { get; }
		void Start();
		void Stop();
	}

	public interface IGraphCallWebApiServerFactory
	{
		/// <summary>
		/// Takes separate internal and public ports so the server can listen on one port while
		/// being reached on another.
		/// </summary>
		IGraphCallWebApiServer Create(string host, int internalPort, int publicPort);

		void Release(IGraphCallWebApiServer botWebApiServer);
	}
}
