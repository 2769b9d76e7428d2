namespace Quabelix.Gateway.Signalling
{
	using Quabelix.Gateway.Media.Pmx;

	/// <summary>
	/// Factory pattern for creating and managing <see cref="IGatewayCallConnector" /> instances.
	/// </summary>
	public interface IGatewayCallConnectorFactory
	{
		/// <summary>
		/// Builds a connector for one caller and callee pair sharing a correlation context.
		/// </summary>
		IGatewayCallConnector Create(ICallerLeg callerLeg, ICalleeLeg calleeLeg, IPmxMediaService mediaCallFactory,
			CorrelationContext correlationContext);

		/// <summary>
		/// Returns a connector created by this factory.
		/// </summary>
		void Release(IGatewayCallConnector callConnector);
	}
}
