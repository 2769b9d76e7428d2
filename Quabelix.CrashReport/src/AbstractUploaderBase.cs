/*
 * Holds the set of file extensions an uploader accepts and leaves the upload itself to subclasses.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;

namespace Quabelix.CrashReport
{
	public abstract class AbstractUploaderBase : IFileUploader
	{
		private readonly IReadOnlyCollection<string> supportedExtensions;

		protected AbstractUploaderBase(string[] extensions)
		{
			if (extensions == null) throw new ArgumentNullException(nameof(extensions));
			// Matching is exact and case-sensitive, so ".DMP" does not match ".dmp", and
			// duplicates collapse.
			this.supportedExtensions = new HashSet<string>(extensions);
		}

		public bool IsExtensionSupported(string extension)
		{
			return supportedExtensions.Contains(extension);
		}

		public abstract System.Threading.Tasks.Task<bool> UploadAsync(string path);
	}
}
