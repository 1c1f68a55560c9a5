/*
 * Maintains versioned profile folders. A new generation is built in a uniquely named staging
 * folder, stamped with a token file and then moved to a sibling path formed from the root.
 * ReplaceGeneration validates that sibling, moves the current root to a timestamped archive name
 * and promotes the sibling into the root. If the final move fails, the archived root is moved
 * back.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Imaging;
using System.Resources;
using System.Drawing.Text;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace CameraArchive {
    internal static class AccountProfileStore {
        const string GenerationFile = "account-profile-generation";
		/// <summary>
		/// For example, a root ending in a separator loses that trailing separator. The parent must
		/// already exist, so a drive root, whose parent is null, is rejected.
		/// </summary>
		static string ResolveRoot(string root) {
			var dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (Path.GetDirectoryName(dir) == null || !Directory.Exists(Path.GetDirectoryName(dir))) {
				throw new IOException(Resources.Messages.Mh());
			}
			return dir;
		}
		static void EnsurePlainDirectory(string path) {
			// Also rejects reparse points such as junctions or symbolic links.
			if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
				throw new IOException(Resources.Messages.MI());
			}
		}
		internal static string ReadGeneration(string dir) {
			string path = Path.Combine(dir, Resources.Messages.Mi());
			// A token is accepted only if the file is exactly 32 bytes and parses in the af()
			// format, which is the format CreateGeneration writes. Anything else yields B().
			if (!File.Exists(path) || new FileInfo(path).Length != 32) return Resources.Messages.B();
			string text = File.ReadAllText(path);
			Guid guid;
			return Guid.TryParseExact(text, Resources.Messages.af(), out guid) ? text : Resources.Messages.B();
		}
		internal static void CreateGeneration(string root, Action<string> populate) {
			string current = ResolveRoot(root);
			EnsurePlainDirectory(current);
			string pending = current + Resources.Messages.MJ();
			if (Directory.Exists(pending)) throw new IOException(Resources.Messages.jr());
			string token = Guid.NewGuid().ToString(Resources.Messages.af());
			string stage = pending + Resources.Messages.aF() + token;
			Directory.CreateDirectory(stage);
			// The token file is written after populate returns, so an exception from populate
			// leaves an unstamped staging folder and no live folder.
			populate(stage);
			File.WriteAllText(Path.Combine(stage, Resources.Messages.Mi()), token);
			Directory.Move(stage, pending);
		}
		internal static void ReplaceGeneration(string root, string relativePath, Func<string, bool> validate) {
			string pending = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Resources.Messages.MJ();
			if (!Directory.Exists(pending)) return;
			string current = ResolveRoot(root);
			EnsurePlainDirectory(pending);
			string token = ReadGeneration(pending);
			// Both an unreadable token and a failed validation of the file at relativePath stop
			// the swap before anything is moved.
			if (token == Resources.Messages.B() || !validate(Path.Combine(pending, relativePath))) throw new IOException(Resources.Messages.Mj());
			// Adding the UTC timestamp and token to the archive name keeps successive archives
			// from colliding.
			string archive = current + Resources.Messages.MK() + DateTime.UtcNow.ToString(Resources.Messages.ae()) + Resources.Messages.aF() + token;
			bool rootExists = Directory.Exists(current);
			if (rootExists) {
				EnsurePlainDirectory(current);
				Directory.Move(current, archive);
			}
			try {
				Directory.Move(pending, current);
			} catch {
				// The restore runs only if the root was moved away and nothing has since taken its
				// place.
				if (rootExists && !Directory.Exists(current)) Directory.Move(archive, current);
				throw;
			}
		}
    }
}
