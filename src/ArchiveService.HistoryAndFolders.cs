/*
 * Serves the console's history, registration, account and location-folder requests. The history
 * query merges daily history files with a configured event file, filters the result and pages it.
 * Edits and removals of stored registrations, and moves between camera lists, all check a hash the
 * client received earlier, so a change made in the meantime rejects the request. Each change is
 * recorded in the history before or around its execution, and either rolls back from a backup or
 * records a failed status. Folder changes rewrite the whole encrypted folder file and keep deleted
 * folders as flagged entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using App.Snapshots;

namespace CameraArchive
{
	internal partial class ArchiveService : IDisposable
	{
		/// <summary>
		/// Returns one page of history events merged from the daily history files and the configured event file, filtered by the request.
		/// </summary>
		private object QueryHistory(Dictionary<string, object> request)
		{
			ActionLogFilter filter = new ActionLogFilter();
			filter.Host = this;
			filter.actionFilter = GetString(request, Resources.Messages.Dv());
			// The action filter must be one of a fixed set of values; anything else, including a
			// missing value that GetString resolves to something outside the set, rejects the
			// whole query.
			if (!new string[]{ Resources.Messages.B(), Resources.Messages.gn(), Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.GS(), Resources.Messages.ga(), Resources.Messages.Df(), Resources.Messages.dH(), Resources.Messages.go(), Resources.Messages.GZ(), Resources.Messages.gA() }.Contains(filter.actionFilter)) {
				throw new Exception(Resources.Messages.gP());
			}

			// Both bounds must parse, the end may not precede the start, and the span is capped at
			// 366 days, so a full leap year fits but a request from one January 1 to the next
			// January 2 is refused.
			if (!DateTime.TryParse(GetString(request, Resources.Messages.bs()), out filter.start) || !DateTime.TryParse(GetString(request, Resources.Messages.bT()), out filter.end) || filter.end < filter.start || filter.end - filter.start > TimeSpan.FromDays(366)) {
				throw new Exception(Resources.Messages.gp());
			}

			// The page value is later passed to Skip, so it counts items rather than pages; the
			// 200000 cap matches the merge limit below.
			int page = GetInt(request, Resources.Messages.K(), 0);
			if (page < 0 || page > 200000) {
				throw new Exception(Resources.Messages.gQ());
			}

			string requestedPageSize = GetString(request, Resources.Messages.gq());
			if (requestedPageSize == Resources.Messages.B()) {
				requestedPageSize = Resources.Messages.gR();
			}

			if (!new string[]{ Resources.Messages.gR(), Resources.Messages.gr(), Resources.Messages.gn() }.Contains(requestedPageSize)) {
				throw new Exception(Resources.Messages.gS());
			}

			// The unlimited option becomes a 200000-item page, and it is only accepted with page 0
			// so that a single page always covers the whole result.
			int pageSize = requestedPageSize == Resources.Messages.gn() ? 200000 : int.Parse(requestedPageSize);
			if (requestedPageSize == Resources.Messages.gn() && page != 0) {
				throw new Exception(Resources.Messages.gs());
			}

			Dictionary<string, ParkingEvent> mergedEvents = new Dictionary<string, ParkingEvent>();
			if (Directory.Exists(HistoryFolder)) {
				// Files are read in ordinal name order, so when two files hold the same event id,
				// the row from the later file replaces the earlier one in the dictionary.
				foreach (string file in Directory.EnumerateFiles(HistoryFolder, Resources.Messages.N()).OrderBy((name) => name, StringComparer.Ordinal)) {
					DateTime day;
					// Only the file's date part is compared with the filter range, so a file for
					// the start day is read even when the start has a time of day; the exact time
					// filter runs later in Matches.
					if (!DateTime.TryParse(Path.GetFileNameWithoutExtension(file), out day) || day.Date < filter.start.Date || day.Date > filter.end.Date) {
						continue;
					}

					ParkingEvent[] historical;
					try {
						historical = this.LoadHistoryFileEvents(file);
					}
					catch {
						// One unreadable history file fails the whole query instead of silently
						// shortening the result.
						throw new Exception(Resources.Messages.gT());
					}

					foreach (ParkingEvent row in historical) {
						mergedEvents[row.id] = row;
						// The count is checked after each insert, so 200000 distinct events are
						// allowed and the next new id aborts the query; duplicates only overwrite
						// and never raise the count.
						if (mergedEvents.Count > 200000) {
							throw new Exception(Resources.Messages.gt());
						}
					}
				}
			}

			string configured = Path.Combine(dataDir, Resources.Messages.gU());
			if (File.Exists(configured)) {
				foreach (string line in this.ReadDecodedLines(configured)) {
					try {
						Dictionary<string, object> raw = CreateSerializer().Deserialize<Dictionary<string, object>>(line);
						string time = GetString(raw, Resources.Messages.gu());
						DateTime parsed;
						// Configured events are compared against the full start and end
						// timestamps, unlike the day-level check used for history files.
						if (!DateTime.TryParse(time, out parsed) || parsed < filter.start || parsed > filter.end) {
							continue;
						}

						// The id is a fixed prefix plus the Base64 SHA-256 of the raw line, so
						// identical lines merge into one event and an edited line becomes a new
						// event.
						string configuredId = Resources.Messages.gV();
						using (SHA256 digest = SHA256.Create()) {
							configuredId += Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(line)));
						}
						mergedEvents[configuredId] = new ParkingEvent { id = configuredId, time = time, actor = Resources.Messages.gv(), action = Resources.Messages.CP(), camera = GetString(raw, Resources.Messages.BA()), plate = GetString(raw, Resources.Messages.Bj()), list = GetString(raw, Resources.Messages.cc()), status = Resources.Messages.gW(), after = raw, note = Resources.Messages.gw() };
					}
					catch {
						// A malformed configured line is skipped, unlike an unreadable history
						// file, which aborts the query.
						continue;
					}
				}
				// Configured events count towards the same 200000 limit as history rows.
				if (mergedEvents.Count > 200000) {
					throw new Exception(Resources.Messages.gt());
				}
			}

			filter.plate = GetString(request, Resources.Messages.Bj());
			filter.location = GetString(request, Resources.Messages.Dt());
			filter.locations = new LocationResolver(this.LoadFolders(), null);
			// Sorting compares time strings ordinally in descending order, and ties fall back to
			// the id, so the order stays stable from one page request to the next.
			List<ParkingEvent> ordered = mergedEvents.Values
				.Where((item) => filter.Matches(item))
				.OrderByDescending((item) => item.time, StringComparer.Ordinal)
				.ThenBy((item) => item.id, StringComparer.Ordinal)
				.ToList();
			ParkingEvent[] pageItems = ordered
				.Skip(page)
				.Take(pageSize)
				.Select((item) => filter.Project(item))
				.ToArray();
			// The more-items flag is true when items remain past this page; for example, with page
			// 50, 50 items returned and 120 matches, 100 < 120 gives true.
			return new PagedResult<ParkingEvent[], int, int, bool, string>(pageItems, ordered.Count, page, page + pageItems.Length < ordered.Count, requestedPageSize);
		}

		/// <summary>
		/// Determines whether two camera rows hold identical values.
		/// </summary>
		private static bool DraftsMatch(CameraInfo first, CameraInfo second)
		{
			// Two null rows do not match, because both rows must be present; otherwise every
			// listed field must be equal.
			return first != null && second != null && first.cameraId == second.cameraId && first.plate == second.plate && first.name == second.name && first.phone == second.phone && first.location == second.location && first.list == second.list && first.start == second.start && first.end == second.end;
		}

		/// <summary>
		/// Finds the single stored record of a registered vehicle, or returns null when the vehicle is not registered.
		/// </summary>
		private StorageModels.VisitorRecord FindRecord(DeviceConfig camera, string list, string id, string plate)
		{
			RecordKey recordKey = new RecordKey();
			recordKey.list = list;
			recordKey.id = id;
			recordKey.plate = plate;
			// When the plate key is absent from the parked vehicles, the method returns null; when
			// it is present, the backup file must hold exactly one matching record.
			if (!this.ParkedVehicles().ContainsKey(BuildPlateKey(camera.id, recordKey.plate))) {
				return null;
			}

			List<StorageModels.VisitorRecord> matches = this.LoadBackupFile(camera.id).records.Where((record) => recordKey.Matches(record)).ToList();
			// Both zero matches and several matches throw, so a registered plate with no backup
			// row is an error and not a null result.
			if (matches.Count != 1) {
				throw new Exception(Resources.Messages.gX());
			}

			return matches[0];
		}

		/// <summary>
		/// Computes the hash over the values of one stored record and its registration.
		/// </summary>
		private string ComputeRegistrationHash(DeviceConfig camera, StorageModels.VisitorRecord record, CameraInfo registration)
		{
			// The stored record supplies the camera, id and list, while the registration supplies
			// the remaining fields. A change to any of them changes the hash that GetRecordDetails
			// hands out and SaveRecord checks.
			return ComputeHash(new Dictionary<string, object> { { Resources.Messages.BA(), camera.id }, { Resources.Messages.aZ(), record.id }, { Resources.Messages.cc(), record.list }, { Resources.Messages.Bj(), registration.plate }, { Resources.Messages.Ds(), registration.name }, { Resources.Messages.DT(), registration.phone }, { Resources.Messages.Dt(), registration.location }, { Resources.Messages.bs(), registration.start }, { Resources.Messages.bT(), registration.end }, { Resources.Messages.gx(), registration.list } });
		}

		/// <summary>
		/// Builds the response for one registered parking record, including its price and the hash of its current values.
		/// </summary>
		private object GetRecordDetails(DeviceConfig camera, StorageModels.VisitorRecord record)
		{
			// The indexer throws when the plate key is not registered, so callers must pass a
			// record that FindRecord has already confirmed.
			CameraInfo registration = this.ParkedVehicles()[BuildPlateKey(camera.id, record.plate)];
			// Records whose id starts with the gg() prefix are flagged here, and this flag fills
			// the last four fields of the response.
			bool fileUnavailable = record.id.StartsWith(Resources.Messages.gg(), StringComparison.Ordinal);
			ParkingEvent current = this.FindCurrentRecord(camera.id, record.list, record.plate);
			// The price stays null when no current record is found. The hash built by ComputeRegistrationHash
			// is returned so that a later save can prove the client saw these exact values.
			return new FullListingRecord<decimal?, string, VehicleRecord, string, bool, bool, bool, string, int, bool, bool, bool, bool>(current == null ? null : current.price, current == null || current.currency == Resources.Messages.B() ? Resources.Messages.b() : current.currency, new LocationResolver(this.LoadFolders(), null).ApplyLocation(new VehicleRecord { id = record.id, plate = record.plate, list = record.list, name = registration.name, phone = registration.phone, registrationLocation = registration.location, start = record.start, end = record.end, status = Resources.Messages.gY(), raw = record.raw }), this.ComputeRegistrationHash(camera, record, registration), true, true, false, Resources.Messages.B(), 512, fileUnavailable, fileUnavailable, fileUnavailable, fileUnavailable);
		}

		/// <summary>
		/// Updates or removes one locally stored registration after the confirmation and the hash of its current values are validated.
		/// </summary>
		/// <param name="remove">Selects whether the record is removed instead of updated.</param>
		/// <returns>Returns the result of the operation with a user-visible message.</returns>
		private object SaveRecord(DeviceConfig camera, StorageModels.VisitorRecord record, Dictionary<string, object> request, string actor, bool remove, ChangeOptions options = null)
		{
			RecordRowMatcher rowMatcher = new RecordRowMatcher();
			rowMatcher.row = record;
			Dictionary<string, CameraInfo> vehicles = this.ParkedVehicles();
			string vehicleKey = BuildPlateKey(camera.id, rowMatcher.row.plate);
			CameraInfo current = vehicles[vehicleKey];
			// The save needs the confirmation value and a hash that still equals the hash of the
			// current values. Any edit made since the details were read changes the hash and
			// rejects this request.
			if (GetString(request, Resources.Messages.aC()) != Resources.Messages.Cz() || this.ComputeRegistrationHash(camera, rowMatcher.row, current) != GetString(request, Resources.Messages.DV())) {
				throw new Exception(Resources.Messages.gy());
			}

			bool unavailable = rowMatcher.row.id.StartsWith(Resources.Messages.gg(), StringComparison.Ordinal);
			// Removal is only allowed for records whose id carries the gg() prefix; other records
			// can only be updated.
			if (remove && !unavailable) {
				throw new Exception(Resources.Messages.gZ());
			}

			StorageModels.CaptureBatch snapshot = this.LoadBackupFile(camera.id);
			// Single throws unless exactly one backup row matches, which stops the method before
			// anything is changed.
			rowMatcher.target = snapshot.records.Single((item) => rowMatcher.Matches(item));
			CameraInfo replacement = null;
			if (!remove) {
				OtherRecordOnPlate plateCheck = new OtherRecordOnPlate();
				plateCheck.RowMatcher = rowMatcher;
				plateCheck.plate = GetString(request, Resources.Messages.Bj()).Trim();
				string name = GetString(request, Resources.Messages.z()).Trim();
				string phone = GetString(request, Resources.Messages.DT()).Trim();
				string location = GetString(request, Resources.Messages.dn()).Trim();
				// When no target list is given, the record stays on its current list.
				string targetList = GetString(request, Resources.Messages.dV()) == Resources.Messages.B() ? rowMatcher.row.list : GetString(request, Resources.Messages.dV());
				ResolveListKey(targetList);
				DateTime start;
				DateTime end;
				// The plate must be non-empty and at most 31 UTF-8 bytes, and so must the phone.
				// The name may have at most 128 characters and the location, which is required, at
				// most 160. Name and phone are required only when no change options are passed.
				// Start must be strictly before end, and no field may be rejected text.
				if (plateCheck.plate == Resources.Messages.B() || Encoding.UTF8.GetByteCount(plateCheck.plate) > 31 || ((options == null && (name == Resources.Messages.B() || phone == Resources.Messages.B())) || name.Length > 128 || Encoding.UTF8.GetByteCount(phone) > 31) || location == Resources.Messages.B() || location.Length > 160 || !DateTime.TryParse(GetString(request, Resources.Messages.bs()), out start) || !DateTime.TryParse(GetString(request, Resources.Messages.bT()), out end) || end <= start || new string[] {plateCheck.plate, name, phone, location}.Any((text) => ContainsControlChar(text))) {
					throw new Exception(Resources.Messages.gz());
				}

				// Records without the prefix keep their plate, list, start and end, formatted with
				// the same pattern used for storage; only name, phone and location may change.
				if (!unavailable && (plateCheck.plate != rowMatcher.row.plate || targetList != rowMatcher.row.list || start.ToString(Resources.Messages.Bp()) != rowMatcher.row.start || end.ToString(Resources.Messages.Bp()) != rowMatcher.row.end)) {
					throw new Exception(Resources.Messages.HA());
				}

				// A conflict is another backup row matched by OtherRecordOnPlate, or a new plate
				// already registered. A change of letter case alone skips the registry check,
				// because the comparison ignores case.
				if (snapshot.records.Any((item) => plateCheck.Matches(item)) || (!string.Equals(plateCheck.plate, rowMatcher.row.plate, StringComparison.OrdinalIgnoreCase) && vehicles.ContainsKey(BuildPlateKey(camera.id, plateCheck.plate)))) {
					throw new Exception(Resources.Messages.Ha());
				}

				replacement = new CameraInfo { cameraId = camera.id, plate = plateCheck.plate, name = name, phone = phone, location = location, list = targetList, start = start.ToString(Resources.Messages.Bp()), end = end.ToString(Resources.Messages.Bp()) };
			}

			// The backup is taken before any state changes, so the catch block below can restore
			// the vehicles and the backup file together.
			BackupArchive backup = this.CaptureBackup();
			ParkingEvent historyRecord = this.CreateHistoryRecord(actor, remove ? Resources.Messages.CQ() : Resources.Messages.Cp(), camera, rowMatcher.row.plate, rowMatcher.row.list, current, replacement, null, Resources.Messages.B(), Resources.Messages.B());
			historyRecord.applicationOnly = true;
			historyRecord.targetList = replacement == null ? Resources.Messages.B() : replacement.list;
			this.UpdateOwnerDetails(historyRecord, request, !remove);
			historyRecord.localPhone = !remove;
			historyRecord.phoneNumber = replacement == null ? Resources.Messages.B() : replacement.phone;
			ApplyChangeOptions(historyRecord, options);
			try {
				// The old key is removed before the new one is added, so changing the plate moves
				// the registration instead of leaving a copy under the old plate.
				vehicles.Remove(vehicleKey);
				snapshot.records.Remove(rowMatcher.target);
				if (!remove) {
					vehicles[BuildPlateKey(camera.id, replacement.plate)] = replacement;
					rowMatcher.target.plate = replacement.plate;
					rowMatcher.target.name = replacement.name;
					rowMatcher.target.phone = replacement.phone;
					rowMatcher.target.location = replacement.location;
					rowMatcher.target.list = replacement.list;
					rowMatcher.target.start = replacement.start;
					rowMatcher.target.end = replacement.end;
					if (unavailable) {
						// Prefixed records get a new id made from the first 16 characters of the
						// hash of the new plate key, and their raw values are rebuilt to match.
						rowMatcher.target.id = Resources.Messages.gg() + KeyDerivation.HashToken(BuildPlateKey(camera.id, replacement.plate)).Substring(0, 16);
						rowMatcher.target.raw = new Dictionary<string, object> { { Resources.Messages.bA(), rowMatcher.target.id }, { Resources.Messages.bC(), replacement.plate }, { Resources.Messages.EL(), replacement.name }, { Resources.Messages.Cy(), replacement.start }, { Resources.Messages.CZ(), replacement.end }, { Resources.Messages.HB(), true } };
					}
					// The edited row is added again at the end of the list, so its position
					// changes in the saved backup.
					snapshot.records.Add(rowMatcher.target);
				}
				// The vehicles file is written first and the backup file second; if either write
				// or the status update fails, both are restored from the backup and the exception
				// is passed on.
				FileProtection.WriteEncryptedFile(ExcelStateFile, CreateSerializer().Serialize(vehicles));
				this.SaveBackupFileLocked(snapshot);
				this.UpdateRecordStatus(historyRecord, Resources.Messages.CS(), replacement, Resources.Messages.Hb());
			}
			catch {
				this.ApplyBackup(backup);
				throw;
			}
			return new ChangeResult<bool, bool, string>(true, true, remove ? Resources.Messages.Hc() : Resources.Messages.HC());
		}

		/// <summary>
		/// Creates a record on the camera, or moves a record of the default list when the camera cannot take it directly.
		/// </summary>
		/// <returns>Returns the result of the operation with a user-visible message.</returns>
		private object CreateRecord(DeviceConfig camera, Dictionary<string, object> request, string actor)
		{
			// The revision is raised before any check, so a request that is rejected below still
			// counts as a change.
			this.IncrementMutationRevision(camera);
			// Only cameras of the same vendor outside demo mode take the record directly; every
			// other case becomes a move into the default list.
			if (IsSameVendor(camera) && !demo) {
				return this.ApplyRecordingChange(camera, request, actor, false, true, null);
			}

			// The fallback path only accepts records from the ak() list.
			if (GetString(request, Resources.Messages.cc()) != Resources.Messages.ak()) {
				throw new Exception(Resources.Messages.HD());
			}

			// A new request is built with only the fields MoveRecord reads, with direct set
			// to true, so the target list is fixed to aL().
			return this.MoveRecord(camera, new Dictionary<string, object> { { Resources.Messages.aZ(), camera.id }, { Resources.Messages.cc(), Resources.Messages.ak() }, { Resources.Messages.dV(), Resources.Messages.aL() }, { Resources.Messages.DS(), GetString(request, Resources.Messages.DS()) }, { Resources.Messages.dU(), GetString(request, Resources.Messages.dU()) }, { Resources.Messages.DV(), GetString(request, Resources.Messages.DV()) }, { Resources.Messages.aC(), GetString(request, Resources.Messages.aC()) } }, actor, null, true);
		}

		/// <summary>
		/// Returns a copy of a JSON value with the keys of every dictionary sorted, recursively.
		/// </summary>
		private object NormalizeJson(object value)
		{
			Dictionary<string, object> source = value as Dictionary<string, object>;
			if (source != null) {
				// Nested dictionaries are rebuilt as sorted dictionaries using the default string
				// comparer, so two values with the same content and a different key order give the
				// same structure.
				return new SortedDictionary<string, object>(source.ToDictionary((entry) => entry.Key, (entry) => this.NormalizeJson(entry.Value)));
			}

			ArrayList array = value as ArrayList;
			// ArrayLists become object arrays with every element normalized; any other value is
			// returned unchanged.
			return array == null ? value : array.Cast<object>().Select((item) => this.NormalizeJson(item)).ToArray();
		}

		/// <summary>
		/// Determines whether the actual record contains all expected field values.
		/// </summary>
		private bool ContainsAllFields(Dictionary<string, object> expected, Dictionary<string, object> actual, string target)
		{
			ActualMatcher matcher = new ActualMatcher();
			matcher.actual = actual;
			matcher.target = target;
			matcher.Host = this;
			// A null actual record never matches. An empty expected dictionary matches any
			// non-null record, because All is true on an empty sequence.
			return matcher.actual != null && expected.All((entry) => matcher.Matches(entry));
		}

		/// <summary>
		/// Moves a record from its source list to the target list, on the camera or in the demo samples, and records the outcome in the history.
		/// </summary>
		/// <param name="direct">Indicates whether the record goes straight to the default list.</param>
		/// <returns>Returns the result of the operation with a user-visible message.</returns>
		private object MoveRecord(DeviceConfig camera, Dictionary<string, object> request, string actor, Dictionary<string, object> replacementRecord, bool direct)
		{
			ListEntryMatcher sourceEntry = new ListEntryMatcher();
			sourceEntry.source = GetString(request, Resources.Messages.cc());
			string target = direct ? Resources.Messages.aL() : GetString(request, Resources.Messages.dV());
			ResolveListKey(sourceEntry.source);
			ResolveListKey(target);
			// Moving a record onto its own list, or without the confirmation value, is refused
			// before anything is read.
			if (sourceEntry.source == target || GetString(request, Resources.Messages.aC()) != Resources.Messages.Cz()) {
				throw new Exception(Resources.Messages.Hd());
			}

			sourceEntry.id = GetString(request, Resources.Messages.DS());
			string plate = GetString(request, Resources.Messages.dU());
			Dictionary<string, object> before = this.FetchRecordDetails(camera, sourceEntry.source, sourceEntry.id, plate);
			// The stored record must still hash to the value the client sent and still carry the
			// same plate; otherwise the client's view is stale.
			if (ComputeHash(before) != GetString(request, Resources.Messages.DV()) || GetString(before, Resources.Messages.bC()) != plate) {
				throw new Exception(Resources.Messages.HE());
			}

			Dictionary<string, object> merged = replacementRecord == null ? new Dictionary<string, object>(before) : new Dictionary<string, object>(replacementRecord);
			Dictionary<string, object> preserved = this.FindPreservedRecord(camera, sourceEntry.source, sourceEntry.id, plate);
			if (preserved != null) {
				// Fields of the preserved record fill only the keys the merged record lacks, and
				// the bA() and CY() keys are never copied; both are also stripped before the
				// record is inserted.
				foreach (KeyValuePair<string, object> item in preserved.Where(entry => entry.Key != Resources.Messages.bA() && entry.Key != Resources.Messages.CY() && !merged.ContainsKey(entry.Key))) {
					merged[item.Key] = item.Value;
				}
			}

			string mergedPlate = GetString(merged, Resources.Messages.bC());
			// The target list may not already hold the plate. When the plate changes, the source
			// list may not hold it on a different record either; the source id passed here is the
			// one excluded.
			if (this.HasConflict(camera, target, mergedPlate, Resources.Messages.B())) {
				throw new Exception(Resources.Messages.He());
			} else if (mergedPlate != plate && this.HasConflict(camera, sourceEntry.source, mergedPlate, sourceEntry.id)) {
				throw new Exception(Resources.Messages.HF());
			}

			ParkingEvent historyRecord = this.CreateHistoryRecord(actor, direct ? Resources.Messages.Cq() : Resources.Messages.Cp(), camera, plate, sourceEntry.source, before, merged, null, Resources.Messages.B(), Resources.Messages.B());
			if (!direct && replacementRecord != null && !before.ContainsKey(Resources.Messages.EI())) {
				historyRecord.localPhone = true;
				historyRecord.phoneNumber = GetString(request, Resources.Messages.DT());
			}

			this.UpdateOwnerDetails(historyRecord, request, !direct);
			historyRecord.targetList = target;
			historyRecord.preservedRecord = merged;
			// The history record is written before execution, so an interrupted move still leaves
			// a pending entry whose status is updated below.
			this.WriteHistoryRecord(historyRecord);
			Dictionary<string, object> after = null;
			bool executionStarted = false;
			try {
				if (demo) {
					var sampleRaw = new Dictionary<string, object>(merged);
					// Demo samples get a new GUID id and lose CY(), mirroring the two keys that
					// are stripped before a real camera insert.
					sampleRaw[Resources.Messages.bA()] = Guid.NewGuid().ToString(Resources.Messages.af());
					sampleRaw.Remove(Resources.Messages.CY());
					VehicleRecord sample = ParseParkingRecord(ToStringDictionary(sampleRaw), target);
					samples[camera.id].Add(sample);
					after = this.FetchRecordDetails(camera, target, sample.id, mergedPlate);
					if (!this.ContainsAllFields(merged, after, target)) {
						throw new Exception(Resources.Messages.Hf());
					}

					// In demo mode the flag is set only after the copy has been verified, just
					// before the source samples are removed.
					executionStarted = true;
					samples[camera.id].RemoveAll((entry) => sourceEntry.Matches(entry));
				} else {
					ApiClient client = new ApiClient(camera, this.DecryptSecret(camera));
					try {
						Dictionary<string, object> currentSource = client.FindItem(ResolveListKey(sourceEntry.source), sourceEntry.id, plate);
						// The source is read again from the camera and must still hash to the
						// client's value; this catches edits made on the device after the details
						// were fetched.
						if (currentSource == null || ComputeHash(currentSource) != GetString(request, Resources.Messages.DV())) {
							throw new Exception(Resources.Messages.HG());
						}

						if (client.FindItem(ResolveListKey(target), Resources.Messages.B(), mergedPlate) != null) {
							throw new Exception(Resources.Messages.Hg());
						}

						var replacement = new Dictionary<string, object>(merged);
						replacement.Remove(Resources.Messages.bA());
						replacement.Remove(Resources.Messages.CY());
						// The record is inserted into the target before the source is deleted. If
						// a step fails between the two, the record exists twice instead of being
						// lost.
						object transaction = client.CreateObject(Resources.Messages.ce(), ResolveListKey(target));
						client.Call(Resources.Messages.cF(), new RecordHolder<Dictionary<string, object>>(replacement), transaction);
						after = client.FindItem(ResolveListKey(target), Resources.Messages.B(), mergedPlate);
						if (!this.ContainsAllFields(merged, after, target)) {
							throw new Exception(Resources.Messages.HH());
						}

						// The source is checked a third time just before deletion, so a change on
						// the device during the insert stops the move.
						currentSource = client.FindItem(ResolveListKey(sourceEntry.source), sourceEntry.id, plate);
						if (currentSource == null || ComputeHash(currentSource) != GetString(request, Resources.Messages.DV())) {
							throw new Exception(Resources.Messages.Hh());
						}

						// From here on the source may already be deleted, so a failure status
						// states that execution had started.
						executionStarted = true;
						object sourceTransaction = client.CreateObject(Resources.Messages.ce(), ResolveListKey(sourceEntry.source));
						// Deletion parses the source id as an integer; a non-numeric id throws and
						// is reported through the catch below.
						client.Call(Resources.Messages.gK(), new RecordNumber<int>(int.Parse(sourceEntry.id)), sourceTransaction);
						if (client.FindItem(ResolveListKey(sourceEntry.source), sourceEntry.id, plate) != null) {
							throw new Exception(Resources.Messages.HI());
						}

						// The target is read again by the id found after the insert, to confirm
						// the final stored record still holds every merged field.
						after = client.FindItem(ResolveListKey(target), GetString(after, Resources.Messages.bA()), mergedPlate);
						if (!this.ContainsAllFields(merged, after, target)) {
							throw new Exception(Resources.Messages.Hi());
						}

					} finally { if (client != null) client.Dispose(); }
				}
				// When the target is aL() and a merged EI() field is missing after the write, an
				// extra note is added to the status and to the message.
				this.UpdateRecordStatus(historyRecord, Resources.Messages.CS(), after, (target == Resources.Messages.aL() && !after.ContainsKey(Resources.Messages.EI()) && merged.ContainsKey(Resources.Messages.EI())) ? Resources.Messages.HJ() : Resources.Messages.B());
				return new BulkValidationResult<bool, string, string[], string, string>(true, (direct ? Resources.Messages.Hk() : (Resources.Messages.Hj() + target + Resources.Messages.HK())) + ((target == Resources.Messages.aL() && !after.ContainsKey(Resources.Messages.EI()) && merged.ContainsKey(Resources.Messages.EI())) ? Resources.Messages.HL() : Resources.Messages.B()), new string[0], target, GetString(after, Resources.Messages.bA()));
			}
			catch (Exception ex) {
				// Failures are recorded with a prefix that depends on whether the source deletion
				// stage was reached. The rethrown exception keeps only the message, not the
				// original type.
				this.UpdateRecordStatus(historyRecord, Resources.Messages.Hl(), after, (executionStarted ? Resources.Messages.Hm() : Resources.Messages.HM()) + ex.Message);
				throw new Exception(Resources.Messages.HN() + ex.Message);
			}
		}

		/// <summary>
		/// Handles the session, sign-in and sign-out routes; returns false for any other route.
		/// </summary>
		private bool HandleAccountRoute(string route, Dictionary<string, object> request, string cookie, bool trusted, NetworkStream stream)
		{
			// The session is resolved once and is null when the cookie matches no session; only
			// the session route uses it.
			UserSession account = this.accounts.ResolveSession(cookie, trusted);
			if (route == Resources.Messages.Hn()) {
				// The session response reports whether no enabled administrator exists together
				// with the signed-in user, or null for the user when there is no session.
				WriteTextResponse(stream, 200, Resources.Messages.aw(), CreateSerializer().Serialize(new SetupUserPair<bool, UserPermissions<string, string, string[]>>(this.accounts.HasNoEnabledAdmin(), account == null ? null : new UserPermissions<string, string, string[]>(account.username, account.role, AccountStore.FilterPermissions(account.role, account.permissions)))), accounts.GetSessionCookieValue(cookie, trusted));
				return true;
			}

			if (route == Resources.Messages.HO()) {
				object value;
				// Assignments are included only for trusted callers whose request carries a
				// boolean true; a string such as true in quotes does not match.
				bool includeAssignments = trusted && request.TryGetValue(Resources.Messages.Ho(), out value) && object.Equals(value, true);
				UserSession user;
				string sessionToken = this.accounts.SignInInternal(GetString(request, Resources.Messages.cU()), GetString(request, Resources.Messages.aA()), out user, includeAssignments);
				// The cookie value combines the HP() prefix with the new session token, and the
				// returned permissions are filtered by the user's role.
				WriteTextResponse(stream, 200, Resources.Messages.aw(), CreateSerializer().Serialize(new UserBox<UserPermissions<string, string, string[]>>(new UserPermissions<string, string, string[]>(user.username, user.role, AccountStore.FilterPermissions(user.role, user.permissions)))), accounts.GetSessionCookieValue(Resources.Messages.HP() + sessionToken, trusted));
				return true;
			}

			if (route == Resources.Messages.Hp()) {
				// The session is revoked first, then devices tied to the same cookie token are
				// disabled, and a fixed response is sent.
				accounts.RevokeSession(cookie, trusted);
				accounts.DisableDevicesByToken(cookie);
				WriteTextResponse(stream, 200, Resources.Messages.aw(), Resources.Messages.HQ(), Resources.Messages.Hq());
				return true;
			}

			// False lets the caller try its other route handlers.
			return false;
		}

		/// <summary>
		/// Reads the encrypted local location-folder file or returns no folders.
		/// </summary>
		private List<FolderEntry> LoadFolders()
		{
			string file = Path.Combine(dataDir, Resources.Messages.u());
			// A missing file means no folders exist, not an error.
			if (!FileProtection.EncryptedFileExists(file)) {
				return new List<FolderEntry>();
			}

			return ParseFolders(FileProtection.ReadEncryptedFile(file));
		}

		/// <summary>
		/// Deserializes the stored folders and validates their keys, names and count.
		/// </summary>
		private static List<FolderEntry> ParseFolders(string text)
		{
			List<object> values = CreateSerializer().Deserialize<List<object>>(text);
			if (values == null) {
				// Null content and every later validation failure throw the same message, so a
				// corrupt folder file fails to load as a whole.
				throw new Exception(Resources.Messages.HR());
			}

			List<FolderEntry> result = values.Select((value) => ToFolderEntry(value)).ToList();
			var keys = new HashSet<string>(StringComparer.Ordinal);
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (FolderEntry folder in result) {
				// Every entry needs a valid key and name. Keys must be unique after
				// NormalizeForComparison across all entries, while names need to be unique only among
				// active folders, so a deleted folder keeps its key reserved but frees its name.
				if (folder == null || !IsValidName(folder.key) || !IsValidName(folder.name) || !keys.Add(NormalizeForComparison(folder.key)) || (!folder.deleted && !names.Add(NormalizeForComparison(folder.name)))) {
					throw new Exception(Resources.Messages.HR());
				}
			}

			// Only active folder names are counted against the limit, because deleted folders
			// never enter the names set.
			if (names.Count > MaximumLocationFolders) {
				throw new Exception(Resources.Messages.HR());
			}

			return result;
		}

		/// <summary>
		/// Determines whether a location-folder text value contains no control characters or surrounding white space and has at most one hundred sixty characters.
		/// </summary>
		private static bool IsValidName(string text)
		{
			// For example, a name with a leading space fails the trim comparison, and a name of
			// 161 characters fails the length check.
			return !string.IsNullOrWhiteSpace(text) && text.Length <= 160 && text == text.Trim() && !text.Any(char.IsControl);
		}

		/// <summary>
		/// Lists, adds, renames or removes one administrative location folder without changing raw registration locations.
		/// </summary>
		private object HandleFolderRoute(string route, Dictionary<string, object> request)
		{
			FolderHolder holder = new FolderHolder();
			List<FolderEntry> folders = this.LoadFolders();
			List<FolderRange> ranges = this.LoadIdRanges(folders);
			// The mode is the route text after the Hr() prefix, so the route must start with that
			// prefix, or Substring throws when the route is shorter.
			string mode = route.Substring(Resources.Messages.Hr().Length);
			if (mode == Resources.Messages.cc()) {
				// The list mode returns before any lookup and leaves the file unchanged.
				return BuildFolderListing(folders, ranges);
			}

			// The lookup never returns deleted folders, so a folder can't be deleted twice or
			// renamed after deletion; create mode looks up no folder, so its name check below
			// compares the new name with every active folder.
			holder.folder = mode == Resources.Messages.HS() ? null : FindFolder(folders, GetString(request, Resources.Messages.gb()), GetString(request, Resources.Messages.GO()), false);
			if (mode != Resources.Messages.HS() && holder.folder == null) {
				throw new Exception(Resources.Messages.Hs());
			}

			if (mode == Resources.Messages.dN()) {
				if (GetString(request, Resources.Messages.aC()) != Resources.Messages.Cz()) {
					throw new Exception(Resources.Messages.HT());
				}

				// Deletion only sets the flag and keeps the entry, which keeps its key reserved
				// for ParseFolders.
				holder.folder.deleted = true;
			} else if (mode == Resources.Messages.HS() || mode == Resources.Messages.Ht()) {
				FolderNameCheck nameCheck = new FolderNameCheck();
				nameCheck.FolderHolder = holder;
				nameCheck.name = GetString(request, Resources.Messages.z()).Trim();
				if (!IsValidName(nameCheck.name)) {
					throw new Exception(Resources.Messages.HU());
				}

				nameCheck.normalized = NormalizeForComparison(nameCheck.name);
				if (folders.Any((folder) => nameCheck.Matches(folder))) {
					throw new Exception(Resources.Messages.Hu());
				}

				if (mode == Resources.Messages.HS()) {
					FolderCreation creation = new FolderCreation();
					creation.NameMatcher = nameCheck;
					creation.FolderHolder = holder;
					// The limit counts only folders that CountsTowardFolderLimit accepts, so the
					// check happens before a new entry is added.
					if (folders.Count((folder) => IsActiveFolder(folder)) >= MaximumLocationFolders) {
						throw new Exception(Resources.Messages.HV());
					}

					creation.key = nameCheck.name;
					// The key starts as the name and is replaced by the Hv() prefix plus 24
					// characters of a new GUID until no folder matches it.
					while (folders.Any((folder) => creation.Matches(folder))) {
						creation.key = Resources.Messages.Hv() + Guid.NewGuid().ToString(Resources.Messages.af()).Substring(0, 24);
					}

					folders.Add(new FolderEntry { key = creation.key, name = nameCheck.name });
				} else {
					// Renaming is refused when any of the ranges computed before this
					// change satisfies IsLongEnough for the new name.
					if (ranges.Any((range) => nameCheck.IsLongEnough(range))) {
						throw new Exception(Resources.Messages.HW());
					}

					holder.folder.name = nameCheck.name;
				}
			} else {
				throw new Exception(Resources.Messages.Hw());
			}

			// The whole list is written back, and the index is built from ranges computed before
			// the change rather than computed again.
			FileProtection.WriteEncryptedFile(Path.Combine(dataDir, Resources.Messages.u()), CreateSerializer().Serialize(folders));
			return BuildFolderListing(folders, ranges);
		}

		/// <summary>
		/// Locates a folder by its exact key, or else by name among active folders; a deleted folder is returned by name only when it is the single match.
		/// </summary>
		private static FolderEntry FindFolder(List<FolderEntry> folders, string name, string folderKey, bool allowDeleted)
		{
			FolderLookup lookup = new FolderLookup();
			lookup.name = name;
			lookup.key = folderKey;
			lookup.allowDeleted = allowDeleted;
			// When a key is given, only an exact key match is used, and the name is ignored.
			if (lookup.key != Resources.Messages.B()) {
				return folders.Find((folder) => lookup.Matches(folder));
			}

			// Without a key, the first active folder with the name is returned; deleted folders
			// are searched only when no active match exists and they are allowed.
			FolderEntry match = folders.Find((folder) => lookup.IsActive(folder));
			if (match != null || !lookup.allowDeleted) {
				return match;
			}

			// Up to two deleted matches are taken, so two or more deleted folders with the same
			// name return null instead of guessing.
			var deletedMatches = folders.Where((folder) => lookup.IsDeleted(folder)).Take(2).ToArray();
			return deletedMatches.Length == 1 ? deletedMatches[0] : null;
		}

		/// <summary>
		/// Creates a location resolver over the stored folders.
		/// </summary>
		private LocationResolver BuildFolderIndex()
		{
			List<FolderEntry> folders = this.LoadFolders();
			// Ranges are computed from the same folder list that is passed to the resolver, so
			// both reflect one read of the file.
			return new LocationResolver(folders, this.LoadIdRanges(folders));
		}

		private bool TryResolveFolderLocation(Dictionary<string, object> request)
		{
			return this.TryUpdateLocation(request);
		}
	}
}
