using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;

namespace Quabelix.Gateway.Config
{
	public sealed class BinHexContentConfigurationElement : ConfigurationElement
	{
		public IReadOnlyList<byte> Value { get; private set; }

		public override bool IsReadOnly() => true;

		[SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not a real issue")]
		protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
		{
			// Bin-hex chunks are gathered into one buffer, because the element's length is not
			// known in advance.
			using (var ms = new MemoryStream())
			using (var writer = new BinaryWriter(ms))
			{
				var buf = new byte[512];
				int n;
				// The loop ends when the read returns zero, so empty content yields an empty array
				// and not null.
				while ((n = reader.ReadElementContentAsBinHex(buf, 0, buf.Length)) > 0)
				{
					writer.Write(buf, 0, n);
				}

				writer.Flush();
				// Value is set only here, once the whole element has been read.
				Value = ms.ToArray();
			}
		}
	}
}
