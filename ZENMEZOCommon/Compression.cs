/*
 * Streams whole files through a GZipStream in one direction or the other, turning any exception
 * into a false result instead of letting it reach the caller.
 */
namespace ZENMEZO.Common
{
using System.IO;
using System.IO.Compression;

// GZip compression of the transfer files; each call reports whether it succeeded.
public static class Compression
{
	public static bool CompressFile(string SourceFile, string TargetFile)
	{
		try
		{
			// The target is created or overwritten, and the GZipStream closes it when disposed.
			using (FileStream src = File.OpenRead(SourceFile))
			using (GZipStream gz = new GZipStream(File.Create(TargetFile), CompressionMode.Compress))
				src.CopyTo(gz);
			return true;
		}
		catch
		{
			// A failure after the target was created can leave a partial target file behind.
			return false;
		}
	}

	public static bool DecompressFile(string SourceFile, string TargetFile)
	{
		try
		{
			using (GZipStream gz = new GZipStream(File.OpenRead(SourceFile), CompressionMode.Decompress))
			using (FileStream dst = File.Create(TargetFile))
				gz.CopyTo(dst);
			return true;
		}
		catch
		{
			return false;
		}
	}
}
}
