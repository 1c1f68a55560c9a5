/*
 * Backs up and restores a parking site's data, and builds paged receipt reports. CaptureBackup
 * gathers the data files, the camera list, per-camera registration batches and users.
 * EncryptBackup and DecryptBackup wrap that JSON in a password-derived AES envelope authenticated
 * with HMAC-SHA256. RestoreFromRequest decrypts and fully validates an archive through ParseBackup
 * before anything is changed. It then writes an encrypted safety copy of the current state and
 * calls ApplyBackup, re-applying the captured state if the restore throws. BuildReceiptReport is
 * separate: it filters the latest receipts by a month, year or date range and returns currency
 * totals, counts and one 50-row page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace CameraArchive
{
	internal partial class ArchiveService : IDisposable
	{
		/// <summary>
		/// Turns a request into a report: it picks a date window, checks the page offset, filters
		/// and sorts the receipts, and totals them. Rows are projected lazily through
		/// filter.ToExportRow, so the filter object has to carry its dates and locations until the
		/// caller enumerates the page.
		/// </summary>
		private object BuildReceiptReport(Dictionary<string, object> request)
		{
			DateFilter filter = new DateFilter();
			string range = GetString(request, Messages.E());
			if (range == Messages.B() || range == Messages.e())
			{
				// Years of 9999 are rejected because AddMonths(1) on a date in that year could
				// pass DateTime.MaxValue.
				if (!DateTime.TryParseExact(GetString(request, Messages.e()), Messages.F(), CultureInfo.InvariantCulture, DateTimeStyles.None, out filter.start) || filter.start.Year >= 9999)
				{
					throw new Exception(Messages.f());
				}
				// The window runs from the parsed start to one day before the same day next month.
				// A start on the 15th ends on the 14th of the following month.
				filter.end = filter.start.AddMonths(1).AddDays(-1.0);
			}
			else if (range == Messages.G())
			{
				int year;
				// Years are limited to 1900–9998, so the year 31 December is always a valid
				// DateTime.
				if (!int.TryParse(GetString(request, Messages.G()), out year) || year < 1900 || year > 9998)
				{
					throw new Exception(Messages.g());
				}
				filter.start = new DateTime(year, 1, 1);
				filter.end = new DateTime(year, 12, 31);
			}
			else if (range == Messages.H())
			{
				// Both ends use the same format. The end may not precede the start, and the span
				// may be at most 3660 days, about ten years.
				if (!DateTime.TryParseExact(GetString(request, Messages.h()), Messages.I(), CultureInfo.InvariantCulture, DateTimeStyles.None, out filter.start) || !DateTime.TryParseExact(GetString(request, Messages.i()), Messages.I(), CultureInfo.InvariantCulture, DateTimeStyles.None, out filter.end) || filter.end < filter.start || filter.end - filter.start > TimeSpan.FromDays(3660.0))
				{
					throw new Exception(Messages.J());
				}
			}
			else
			{
				throw new Exception(Messages.j());
			}
			int offset = GetInt(request, Messages.K(), 0);
			// Offsets are page starts: multiples of 50 from 0 to 10,000,000. For example, 120 is
			// rejected and 100 requests the third page.
			if (offset < 0 || offset > 10000000 || offset % 50 != 0)
			{
				throw new Exception(Messages.k());
			}
			ReceiptIndex index = this.BuildReceiptIndex(this.LoadLatestReceipts().Values);
			// Newest receipts come first, so the page at offset 0 shows the most recent ones.
			List<ParkingEvent> receipts = index.receipts.Where(filter.InRange).OrderByDescending(GetTime).ToList();
			// Every receipt selected by HasPrice must use one of the two accepted currencies
			// and have no negative price. Any other receipt fails the whole report instead of
			// being skipped.
			foreach (ParkingEvent receipt in receipts.Where(HasPrice))
			{
				if (new string[]
				{
					Messages.b(),
					Messages.C()
				}.Contains(receipt.currency))
				{
					if (!(receipt.price < 0m))
					{
						continue;
					}
				}
				throw new Exception(Messages.L());
			}
			// Receipts dropped by HasCompletedStatus are still counted, as receipts.Count minus
			// visible.Count, but they never appear in rows or totals.
			List<ParkingEvent> visible = receipts.Where(HasCompletedStatus).ToList();
			List<ParkingEvent> priced = visible.Where(HasPriceSet).ToList();
			// The locations must be set before the lazily evaluated page rows run ToExportRow.
			filter.locations = new LocationResolver(this.LoadFolders(), null);
			// With 230 visible receipts and offset 100, the page holds rows 100–149 and the
			// more-pages flag is true, since 150 < 230. At offset 200 the page holds 30 rows and
			// the flag is false.
			return new ReportSummary<string, string, decimal, decimal, int, int, int, int, int, bool, string, IEnumerable<DataRecord<string, string, string, string, string, string, string, string, string, decimal?, string, string>>>(
				filter.start.ToString(Messages.I()),
				filter.end.ToString(Messages.I()),
				priced.Where(IsDefaultCurrency).Sum(e => GetPrice(e)),
				priced.Where(IsAlternateCurrency).Sum(e => GetPriceValue(e)),
				visible.Count(HasAction),
				priced.Count,
				receipts.Count - visible.Count,
				visible.Count,
				offset,
				offset + 50 < visible.Count,
				Messages.l(),
				visible.Skip(offset).Take(50).Select(filter.ToExportRow));
		}
		private static bool IsCameraFileName(string name)
		{
			return Regex.IsMatch(name ?? Messages.B(), Messages.M());
		}
		/// <summary>
		/// Accepts the fixed application files, names matching the second pattern, and camera file
		/// names. Anything else in an archive makes ParseBackup fail.
		/// </summary>
		private static bool IsAllowedBackupFile(string name)
		{
			if (!AppBackupFiles.Contains(name))
			{
				if (!Regex.IsMatch(name ?? Messages.B(), Messages.m()))
				{
					return IsCameraFileName(name);
				}
			}
			return true;
		}
		/// <summary>
		/// Collects the relative paths that make up a backup: existing application files, history
		/// files and camera files. The list is de-duplicated ordinally, so entries differing only
		/// in letter case are both kept.
		/// </summary>
		private List<string> ListBackupFiles()
		{
			List<string> files = AppBackupFiles.Where(this.FileExistsInDataDir).ToList();
			if (Directory.Exists(HistoryFolder))
			{
				files.AddRange(Directory.GetFiles(HistoryFolder, Messages.N()).Select(BuildBackupPath));
			}
			string camerasFolder = Path.Combine(dataDir, Messages.n());
			if (Directory.Exists(camerasFolder))
			{
				// Refuses to back up when the cameras folder or any of its subfolders is a reparse
				// point, such as a junction or symbolic link. This stops the walk from following a
				// link elsewhere on disk.
				if ((File.GetAttributes(camerasFolder) & FileAttributes.ReparsePoint) != 0 || Directory.GetDirectories(camerasFolder).Any(IsReparsePoint))
				{
					throw new IOException(Messages.O());
				}
				files.AddRange(this.ListArchiveFiles(new Func<string, string>(this.DeserializeText)));
			}
			return files.Distinct(StringComparer.Ordinal).ToList();
		}
		/// <summary>
		/// Files with the line-based suffix are stored one encrypted line per record, so they are
		/// decoded line by line and joined. All other files are a single encrypted blob.
		/// </summary>
		private string ReadBackupFile(string relativePath)
		{
			string path = Path.Combine(dataDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
			if (!relativePath.EndsWith(Messages.o()))
			{
				return FileProtection.ReadEncryptedFile(path);
			}
			return string.Join(Messages.P(), this.ReadDecodedLines(path));
		}
		private void WriteBackupFile(string relativePath, string content)
		{
			string path = Path.Combine(dataDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (relativePath.EndsWith(Messages.o()))
			{
				// Mirrors ReadBackupFile: the content is split on '\n', blank lines are dropped,
				// and each line is encrypted on its own. The file is written as UTF-8 without a
				// byte-order mark.
				File.WriteAllLines(path, content.Split(new char[]
				{
					'\n'
				}, StringSplitOptions.RemoveEmptyEntries).Select(FileProtection.EncryptString), new UTF8Encoding(false));
				return;
			}
			FileProtection.WriteEncryptedFile(path, content);
		}
		/// <summary>
		/// Both locks are held, gate outside ArchiveLocalStoreGate, so files, cameras and batches
		/// come from one consistent moment. Other code that nests these locks needs the same order
		/// to avoid deadlock.
		/// </summary>
		private BackupArchive CaptureBackup()
		{
			lock (gate)
			{
				lock (ArchiveLocalStoreGate)
				{
					BackupArchive backup = new BackupArchive
					{
						createdUtc = DateTime.UtcNow.ToString(Messages.p()),
						users = accounts.ExportUsers()
					};
					List<string> files = this.ListBackupFiles();
					// The same file-count cap is enforced again by ParseBackup, so any capture
					// that passes here can be restored.
					if (files.Count > MaxParkingIdsPerFolder)
					{
						throw new Exception(Messages.Q());
					}
					long totalBytes = 0L;
					foreach (string file in files)
					{
						string content = this.ReadBackupFile(file);
						totalBytes += Encoding.UTF8.GetByteCount(content);
						// The 32 MiB (33,554,432-byte) limit is counted on UTF-8 bytes across all
						// files together. It matches the limits in EncryptBackup and ParseBackup.
						if (totalBytes > 33554432L)
						{
							throw new Exception(Messages.q());
						}
						backup.files[file] = content;
					}
					Dictionary<string, object>[] cameraRows = cameras.Select(this.ToCameraDictionary).ToArray();
					// The camera list is stored under a reserved file key. ParseBackup requires
					// that key, and ApplyBackup handles it apart from the ordinary files.
					backup.files[Messages.R()] = CreateSerializer().Serialize(cameraRows);
					foreach (DeviceConfig camera in cameras)
					{
						// Only cameras that have an entry in the backup index carry a registration
						// batch. Others restore with no batch.
						if (this.LoadBackupIndex().entries.ContainsKey(camera.id))
						{
							backup.cameraData.Add(this.LoadBackupFile(camera.id));
						}
					}
					return backup;
				}
			}
		}
		private string ApplicationBackupFolder
		{
			get
			{
				return Path.Combine(root, Messages.r());
			}
		}
		private string ExportBackupJson()
		{
			return this.SerializeSnapshotGuarded(this.BuildApplicationSnapshot());
		}
		private static byte[] RandomBytes(int count)
		{
			byte[] bytes = new byte[count];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				generator.GetBytes(bytes);
			}
			return bytes;
		}
		/// <summary>
		/// PBKDF2 uses a fresh random 16-byte salt, and 64 derived bytes are split into an AES-256
		/// key and a separate HMAC key. The MAC is computed over salt, IV and ciphertext after
		/// encryption, so DecryptBackup can check integrity before it decrypts.
		/// </summary>
		internal static string EncryptBackup(string plainText, string password)
		{
			if (plainText == null || plainText.Length > 33554432 || Encoding.UTF8.GetByteCount(plainText) > 33554432)
			{
				throw new Exception(Messages.q());
			}
			if ((password ?? Messages.B()).Length < 8 || password.Length > 128)
			{
				throw new Exception(Messages.S());
			}
			EncryptedBackup envelope = new EncryptedBackup
			{
				salt = Convert.ToBase64String(RandomBytes(16)),
				iv = Convert.ToBase64String(RandomBytes(16))
			};
			// The iteration count comes from the envelope's own default. DecryptBackup accepts
			// only 100,000, so the two must stay in step.
			using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(envelope.salt), envelope.iterations))
			{
				byte[] encryptionKey = derive.GetBytes(32);
				byte[] macKey = derive.GetBytes(32);
				using (Aes aes = Aes.Create())
				{
					aes.Key = encryptionKey;
					aes.IV = Convert.FromBase64String(envelope.iv);
					using (ICryptoTransform encryptor = aes.CreateEncryptor())
					{
						byte[] data = Encoding.UTF8.GetBytes(plainText);
						envelope.data = Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
					}
				}
				using (HMACSHA256 hmac = new HMACSHA256(macKey))
				{
					envelope.mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(envelope.salt + Messages.s() + envelope.iv + Messages.s() + envelope.data)));
				}
			}
			return CreateSerializer().Serialize(envelope);
		}
		/// <summary>
		/// Every failure, whether bad input, a wrong password, a tampered file or a padding error,
		/// becomes the same single message. A wrong password and a corrupt file therefore look the
		/// same to the caller.
		/// </summary>
		internal static string DecryptBackup(string encrypted, string password)
		{
			try
			{
				// 48 MiB leaves room for the base64 growth of a ciphertext of up to 32 MiB, plus
				// the JSON envelope.
				if (encrypted == null || encrypted.Length > 50331648 || (password ?? Messages.B()).Length < 8 || password.Length > 128)
				{
					throw new Exception();
				}
				EncryptedBackup envelope = CreateSerializer().Deserialize<EncryptedBackup>(encrypted);
				if (envelope.product != Messages.T() || envelope.kind != Messages.t() || envelope.format != 1 || envelope.iterations != 100000 || Convert.FromBase64String(envelope.salt).Length != 16 || Convert.FromBase64String(envelope.iv).Length != 16)
				{
					throw new Exception();
				}
				using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(envelope.salt), envelope.iterations))
				{
					byte[] encryptionKey = derive.GetBytes(32);
					byte[] macKey = derive.GetBytes(32);
					byte[] expectedMac;
					using (HMACSHA256 hmac = new HMACSHA256(macKey))
					{
						expectedMac = hmac.ComputeHash(Encoding.UTF8.GetBytes(envelope.salt + Messages.s() + envelope.iv + Messages.s() + envelope.data));
					}
					byte[] actualMac = Convert.FromBase64String(envelope.mac);
					// The comparison folds the length difference and every byte difference into
					// one value, with no early exit. Its running time therefore does not depend on
					// where the first mismatch is.
					int difference = actualMac.Length ^ expectedMac.Length;
					for (int i = 0; i < Math.Min(actualMac.Length, expectedMac.Length); i++)
					{
						difference |= actualMac[i] ^ expectedMac[i];
					}
					if (difference != 0)
					{
						throw new Exception();
					}
					using (Aes aes = Aes.Create())
					{
						aes.Key = encryptionKey;
						aes.IV = Convert.FromBase64String(envelope.iv);
						using (ICryptoTransform decryptor = aes.CreateDecryptor())
						{
							byte[] data = Convert.FromBase64String(envelope.data);
							return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
						}
					}
				}
			}
			catch
			{
				throw new Exception(Messages.U());
			}
		}
		/// <summary>
		/// Validates an archive completely without writing anything: header, format rules, each
		/// file by type, camera rows, and how files and batches link to cameras. Any exception here
		/// stops a restore before current data is touched.
		/// </summary>
		private BackupArchive ParseBackup(string json)
		{
			if (json == null || json.Length > 33554432 || Encoding.UTF8.GetByteCount(json) > 33554432)
			{
				throw new Exception(Messages.q());
			}
			BackupArchive backup = CreateSerializer().Deserialize<BackupArchive>(json);
			if (backup != null && backup.files != null)
			{
				string foldersJson;
				string rangesJson;
				// Folders and ID ranges are parsed first so that malformed content in those files
				// fails the parse.
				List<FolderEntry> folders = backup.files.TryGetValue(Messages.u(), out foldersJson) ? ParseFolders(foldersJson) : new List<FolderEntry>();
				if (backup.files.TryGetValue(Messages.V(), out rangesJson))
				{
					ParseIdRanges(rangesJson, folders, true);
				}
			}
			if (backup == null || backup.product != Messages.T() || backup.kind != Messages.v() || (backup.format != 1 && backup.format != 2) || backup.files == null || backup.cameraData == null || !backup.files.ContainsKey(Messages.R()) || backup.files.Count > MaxParkingIdsPerFolder)
			{
				throw new Exception(Messages.W());
			}
			// Format 1 archives must not carry users. Format 2 archives must pass the
			// owner-duplication check on their user list.
			if (backup.format == 1 && backup.users != null)
			{
				throw new Exception(Messages.w());
			}
			if (backup.format == 2)
			{
				accounts.EnsureOwnerNotDuplicated(backup.users);
			}
			foreach (KeyValuePair<string, string> entry in backup.files)
			{
				if (!IsAllowedBackupFile(entry.Key) || entry.Value == null)
				{
					throw new Exception(Messages.X());
				}
				if (entry.Key.EndsWith(Messages.o()))
				{
					foreach (string line in entry.Value.Split(new char[]
					{
						'\n'
					}, StringSplitOptions.RemoveEmptyEntries))
					{
						// Every line of a line-based file must be a JSON object. The results are
						// discarded; only parse failures matter.
						CreateSerializer().Deserialize<Dictionary<string, object>>(line);
					}
				}
				else if (entry.Key == Messages.x())
				{
					ParseCapacityStore(entry.Value);
				}
				else if (IsCameraFileName(entry.Key))
				{
					this.ValidateDocument(entry.Key, entry.Value);
				}
				else
				{
					CreateSerializer().DeserializeObject(entry.Value);
				}
			}
			this.VerifyShardReferences(backup.files);
			List<Dictionary<string, object>> cameraRows = CreateSerializer().Deserialize<List<Dictionary<string, object>>>(backup.files[Messages.R()]);
			// At most 100 camera rows are allowed, each with a valid id and no repeated ids.
			if (cameraRows == null || cameraRows.Count > 100 || cameraRows.Any(IsInvalidId) || cameraRows.Select(GetIdValue).Distinct().Count() != cameraRows.Count)
			{
				throw new Exception(Messages.Y());
			}
			// Each camera file in the archive must belong to some camera row, so no orphaned
			// camera data is restored.
			foreach (string archive in backup.files.Keys.Where(IsCameraFileName))
			{
				ArchiveFilter archiveFilter = new ArchiveFilter();
				archiveFilter.archive = archive;
				if (!cameraRows.Any(archiveFilter.MatchesArchive))
				{
					throw new Exception(Messages.y());
				}
			}
			foreach (Dictionary<string, object> row in cameraRows)
			{
				IPAddress address;
				// Each row needs a parseable IP address, a name of at most 80 characters, a
				// credential field of at most 512 characters, and both port fields in 1–65535. A
				// missing port reads as 0 and fails.
				if (!IPAddress.TryParse(GetString(row, Messages.Z()), out address) || GetString(row, Messages.z()).Length > 80 || GetString(row, Messages.aA()).Length > 512 || GetInt(row, Messages.aa(), 0) < 1 || GetInt(row, Messages.aa(), 0) > 65535 || GetInt(row, Messages.aB(), 0) < 1 || GetInt(row, Messages.aB(), 0) > 65535)
				{
					throw new Exception(Messages.Y());
				}
			}
			foreach (StorageModels.CaptureBatch batch in backup.cameraData)
			{
				BatchFilter batchFilter = new BatchFilter();
				batchFilter.batch = batch;
				// Each batch is serialized and parsed again so that it passes the same checks as a
				// stored batch file.
				this.ParseBackupFile(CreateSerializer().Serialize(batchFilter.batch));
				if (!cameraRows.Any(batchFilter.MatchesCamera))
				{
					throw new Exception(Messages.ab());
				}
			}
			return backup;
		}
		private object ExportEncryptedBackup(Dictionary<string, object> request)
		{
			SnapshotExport export = new SnapshotExport();
			export.value = request;
			export.instance = this;
			export.snapshot = this.BuildApplicationSnapshot();
			return this.InvokeWithLocalStoreGate<FilePayload<string, string>>(new Func<FilePayload<string, string>>(export.Export));
		}
		/// <summary>
		/// The request must carry the expected confirmation value, and no jobs may be running.
		/// Decryption and validation finish before the current state is captured.
		/// </summary>
		private object RestoreFromRequest(Dictionary<string, object> request)
		{
			if (GetString(request, Messages.aC()) != Messages.ac())
			{
				throw new Exception(Messages.aD());
			}
			this.EnsureNoRunningJobs();
			BackupArchive restored = this.ParseBackup(DecryptBackup(GetString(request, Messages.ad()), GetString(request, Messages.aA())));
			BackupArchive previous = this.CaptureBackup();
			// The safety copy name combines a UTC timestamp and a new GUID, so repeated restores
			// never overwrite an earlier copy.
			string safetyCopyPath = Path.Combine(ApplicationBackupFolder, Messages.aE() + DateTime.UtcNow.ToString(Messages.ae()) + Messages.aF() + Guid.NewGuid().ToString(Messages.af()) + Messages.aG());
			FileProtection.WriteEncryptedFile(safetyCopyPath, CreateSerializer().Serialize(previous));
			try
			{
				this.ApplyBackup(restored);
			}
			catch
			{
				// If applying the archive fails partway, the captured previous state is applied in
				// its place and the original exception is rethrown.
				this.ApplyBackup(previous);
				throw;
			}
			backupPlans.Clear();
			this.ExportBackupJson();
			return new CameraBundle<bool, object, string>(true, this.ListCameraSummaries(), safetyCopyPath);
		}
		/// <summary>
		/// Replaces the on-disk state with the archive under ArchiveLocalStoreGate. Caches and the
		/// snapshot are reset, and each old camera's revision is bumped before anything changes.
		/// </summary>
		private void ApplyBackup(BackupArchive backup)
		{
			FileNameFilter fileFilter = new FileNameFilter();
			fileFilter.doc = backup;
			lock (ArchiveLocalStoreGate)
			{
				this.ResetCaches();
				snapshotArchiveJson = null;
				foreach (DeviceConfig camera in cameras)
				{
					this.IncrementMutationRevision(camera);
				}
				List<Dictionary<string, object>> cameraRows = CreateSerializer().Deserialize<List<Dictionary<string, object>>>(fileFilter.doc.files[Messages.R()]);
				List<DeviceConfig> restoredCameras = new List<DeviceConfig>();
				foreach (Dictionary<string, object> row in cameraRows)
				{
					// The archive holds this credential in readable form. It is protected again
					// and moved to the stored field name before each row becomes a DeviceConfig.
					row[Messages.ag()] = this.ProtectSecret(GetString(row, Messages.aA()));
					row.Remove(Messages.aA());
					restoredCameras.Add(CreateSerializer().Deserialize<DeviceConfig>(CreateSerializer().Serialize(row)));
				}
				// Existing data files chosen by fileFilter.IsNewFile are deleted, together with
				// their suffixed companion files. This keeps files from before the restore from
				// lingering.
				foreach (string relativePath in this.ListBackupFiles().Where(fileFilter.IsNewFile))
				{
					string path = Path.Combine(dataDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
					foreach (string suffix in new string[]
					{
						Messages.B(),
						Messages.aH(),
						Messages.ah(),
						Messages.aI()
					})
					{
						if (File.Exists(path + suffix))
						{
							File.Delete(path + suffix);
						}
					}
				}
				foreach (KeyValuePair<string, string> entry in fileFilter.doc.files)
				{
					// The camera-list entry is skipped here because the cameras are saved through
					// SaveCameras below.
					if (entry.Key != Messages.R())
					{
						this.WriteBackupFile(entry.Key, entry.Value);
					}
				}
				cameras.Clear();
				cameras.AddRange(restoredCameras);
				this.SaveCameras();
				// The backup index is rebuilt empty apart from the current automatic setting.
				// Saving each restored batch then adds its entries back.
				this.SaveBackupIndex(new StorageModels.SyncState
				{
					automatic = this.LoadBackupIndex().automatic
				});
				foreach (StorageModels.CaptureBatch batch in fileFilter.doc.cameraData)
				{
					this.SaveBackupFileLocked(batch);
				}
				// Users are replaced only for format 2. Format 1 archives leave the current
				// accounts as they are.
				if (fileFilter.doc.format == 2)
				{
					accounts.ReplaceUsers(fileFilter.doc.users);
				}
			}
		}
		/// <summary>
		/// Saves the camera's vehicle list as a new complete batch. Before saving, blank details
		/// are filled from the previous batch, but only if that batch came from the same camera IP.
		/// </summary>
		private void ApplyCameraRegistrations(DeviceConfig camera, List<VehicleRecord> vehicles)
		{
			StorageModels.SyncState index = this.LoadBackupIndex();
			if (index.entries.ContainsKey(camera.id))
			{
				StorageModels.CaptureBatch previous = this.LoadBackupFile(camera.id);
				if (previous.cameraIp == camera.ip)
				{
					// Previous records are grouped case-insensitively by BuildPlateKey, and only
					// groups passing HasSingleEntry are kept. Lookups below use list, separator
					// and plate, so BuildPlateKey must produce keys in that same form.
					Dictionary<string, StorageModels.VisitorRecord> known = previous.records
						.GroupBy<StorageModels.VisitorRecord, string>(BuildPlateKey, StringComparer.OrdinalIgnoreCase)
						.Where(HasSingleEntry)
						.ToDictionary<IGrouping<string, StorageModels.VisitorRecord>, string, StorageModels.VisitorRecord>(GetGroupKey, GetSingleRecord, StringComparer.OrdinalIgnoreCase);
					foreach (VehicleRecord vehicle in vehicles)
					{
						StorageModels.VisitorRecord match;
						if (known.TryGetValue(vehicle.list + Messages.ai() + vehicle.plate, out match))
						{
							// Only empty fields are filled. Values the caller supplied are never
							// overwritten.
							if (string.IsNullOrWhiteSpace(vehicle.name))
							{
								vehicle.name = match.name;
							}
							if (string.IsNullOrWhiteSpace(vehicle.phone))
							{
								vehicle.phone = match.phone;
								// The phone source is marked only when a carried-over phone is
								// non-empty.
								if (vehicle.phone != Messages.B())
								{
									vehicle.phoneSource = Messages.aJ();
								}
							}
							if (string.IsNullOrWhiteSpace(vehicle.registrationLocation))
							{
								vehicle.registrationLocation = match.location;
							}
							if (string.IsNullOrWhiteSpace(vehicle.registeredAt))
							{
								vehicle.registeredAt = match.registeredAt;
							}
						}
					}
				}
			}
			this.SaveBackupFileLocked(new StorageModels.CaptureBatch
			{
				sourceId = camera.id,
				cameraName = camera.name,
				cameraIp = camera.ip,
				cameraLocation = camera.location,
				capturedUtc = DateTime.UtcNow.ToString(Messages.p()),
				complete = true,
				capacityBaseline = true,
				capacityIdentity = CameraCapacityIdentity(camera),
				nativeFields = false,
				records = vehicles.Select<VehicleRecord, StorageModels.VisitorRecord>(ToBackupRecord).ToList()
			});
		}
	}
}
