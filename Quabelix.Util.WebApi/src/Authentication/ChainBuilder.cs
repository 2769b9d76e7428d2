using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Util.WebApi.Authentication
{
	public class ChainBuilder : IChainBuilder
	{
		public X509ChainPolicy ChainPolicy { get; set; }

		/// <summary>
		/// Returns the build result plus copies of status and element details, so nothing refers to
		/// the chain after it is disposed.
		/// </summary>
		public (bool IsValid, IList<X509ChainStatus> ChainStatus, IList<IDictionary<string, string>> ChainElements) Build(
			X509Certificate2 certificate)
		{
			using (var chain = new X509Chain())
			{
                // A null policy leaves the chain's default policy in place.
                if (ChainPolicy != null)
                {
                    chain.ChainPolicy = ChainPolicy;
                }

                var isValid = chain.Build(certificate);
				// Copied into a list before the chain is disposed at the end of the using block.
				var chainStatus = new List<X509ChainStatus>(chain.ChainStatus);
                var chainElements = new List<IDictionary<string, string>>();
                var enumerator = chain.ChainElements.GetEnumerator();
				while (enumerator.MoveNext())
				{
					var chainElement = enumerator.Current;
					var elements = new Dictionary<string, string>
					{
						{"Subject", chainElement.Certificate.Subject},
						{"Issuer", chainElement.Certificate.Issuer}
					};
					chainElements.Add(elements);
				}
				return (isValid, chainStatus, chainElements);
			}
        }
	}
}
