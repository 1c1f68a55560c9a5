/*
 * Routes requests from a connected TCP client to service operations, and holds the small predicate
 * and projection classes those operations pass to LINQ queries. ApiRouter.Route compares the
 * request path with resource strings and dispatches to ArchiveService methods, passing the parsed
 * parameters, the current user session and, for some routes, the client's endpoint. Most helper
 * classes keep their query values in public fields, which the caller must fill before handing a
 * method on to a query as a delegate. PlateCameraEnumerator lazily walks every configured camera
 * and yields one CameraRecord per registration or stored record at a location, and ReceiptBuilder
 * folds such records into per-currency payment totals. ArchiveFileRequest downloads a camera file
 * into memory and stops once the body would pass 32 MiB.
 */
using App.Models;
using System;
using System.Diagnostics;
using SHA = System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.IO.Compression;
using App.Snapshots;
namespace CameraArchive
{
	internal partial class ArchiveService : IDisposable
	{
		/// <summary>
		/// Case-insensitive substring test against query. A null value is replaced by the resource
		/// string B() before searching, so only query must be non-null, because String.IndexOf
		/// throws on a null search string.
		/// </summary>
		private sealed class PlateMatcher
		{
			public string query;

			public bool Matches(string value)
			{
				return (value ?? Resources.Messages.B()).IndexOf(this.query, StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}

		/// <summary>
		/// Holds the criteria for an event log query. Every field, including Host and locations,
		/// must be set before Matches runs. Project is then applied to the entries that passed, to
		/// build the rows that are returned.
		/// </summary>
		private sealed class ActionLogFilter
		{
			public string actionFilter;

			public DateTime start;

			public DateTime end;

			public string plate;

			public string location;

			public ArchiveService.LocationResolver locations;

			public ArchiveService Host;

			public bool Matches(ArchiveService.ParkingEvent entry)
			{
				DateTime dateTime;
				// The tests short-circuit in this order: imported records, statuses starting with
				// ED(), then the action filter, then the time. An entry whose time does not parse
				// is dropped rather than throwing. Both bounds are inclusive, so with start 08:00
				// and end 09:00 an entry at 09:00 passes. The plate and location tests are skipped
				// when those fields equal B().
				return !ArchiveService.IsImportedRecord(entry) && !entry.status.StartsWith(Resources.Messages.ED(), StringComparison.OrdinalIgnoreCase) && this.Host.MatchesActionFilter(entry, this.actionFilter) && DateTime.TryParse(entry.time, out dateTime) && dateTime >= this.start && dateTime <= this.end && (this.plate == Resources.Messages.B() || ArchiveService.MatchesQuery(entry, this.plate)) && (this.location == Resources.Messages.B() || (this.locations.GetRegistrationLocation(entry) ?? Resources.Messages.B()).IndexOf(this.location, StringComparison.OrdinalIgnoreCase) >= 0);
			}

			public ArchiveService.ParkingEvent Project(ArchiveService.ParkingEvent entry)
			{
				// All rewrites below are written to the result of Clone; this method assigns
				// nothing to entry itself.
				ArchiveService.ParkingEvent copy = entry.Clone();
				// The current location is resolved from the whole entry, while the previous one
				// goes through ResolveName on the stored value alone. before and after are both
				// passed through ResolveLocationFields with the same resolver.
				copy.registrationLocation = this.locations.GetRegistrationLocation(entry);
				copy.previousRegistrationLocation = this.locations.ResolveName(entry.previousRegistrationLocation);
				copy.before = ArchiveService.ResolveLocationFields(entry.before, this.locations);
				copy.after = ArchiveService.ResolveLocationFields(entry.after, this.locations);
				return copy;
			}
		}

		/// <summary>
		/// Matches a visitor record on exact id and list and on a case-insensitive plate.
		/// </summary>
		private sealed class RecordKey
		{
			public string list;

			public string id;

			public string plate;

			public bool Matches(StorageModels.VisitorRecord record)
			{
				return record.id == this.id && record.list == this.list && string.Equals(record.plate, this.plate, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// The plate comparison here is ordinal and case-sensitive, unlike RecordKey. target is not
		/// read in this class; OtherRecordOnPlate reads it through its RowMatcher reference.
		/// </summary>
		private sealed class RecordRowMatcher
		{
			public StorageModels.VisitorRecord target;

			public StorageModels.VisitorRecord row;

			public bool Matches(StorageModels.VisitorRecord record)
			{
				return record.id == this.row.id && record.list == this.row.list && record.plate == this.row.plate;
			}
		}

		private sealed class OtherRecordOnPlate
		{
			public ArchiveService.RecordRowMatcher RowMatcher;

			public string plate;

			public bool Matches(StorageModels.VisitorRecord record)
			{
				// Excludes the target instance by reference only, so a separate object holding the
				// same values still matches. The plate compare ignores case.
				return !object.ReferenceEquals(record, this.RowMatcher.target) && string.Equals(record.plate, this.plate, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Decides whether one expected key/value pair agrees with the actual dictionary. target
		/// selects which keys may be missing without failing the match.
		/// </summary>
		private sealed class ActualMatcher
		{
			public ArchiveService Host;

			public Dictionary<string, object> actual;

			public string target;

			public bool Matches(KeyValuePair<string, object> pair)
			{
				bool result;
				// The keys bA() and CY() always count as agreeing. When target equals aL(), a key
				// that is absent from actual and is one of the five listed names also counts as
				// agreeing.
				if (pair.Key == Resources.Messages.bA() || pair.Key == Resources.Messages.CY() || (this.target == Resources.Messages.aL() && !this.actual.ContainsKey(pair.Key) && new string[]
				{
					Resources.Messages.tI(),
					Resources.Messages.dW(),
					Resources.Messages.ti(),
					Resources.Messages.qC(),
					Resources.Messages.EI()
				}.Contains(pair.Key)))
				{
					result = true;
				}
				else
				{
					// Written in negated form: the else branch runs only when target equals ak(),
					// actual lacks the key, and the key is tJ(). That one missing key is then
					// accepted.
					if (!(this.target == Resources.Messages.ak()) || this.actual.ContainsKey(pair.Key) || !(pair.Key == Resources.Messages.tJ()))
					{
						// Otherwise the key must be present, and both values, after NormalizeJson,
						// must serialize to identical text. A missing key gives false. A fresh
						// serializer is created for each side.
						result = (this.actual.ContainsKey(pair.Key) && ArchiveService.CreateSerializer().Serialize(this.Host.NormalizeJson(this.actual[pair.Key])) == ArchiveService.CreateSerializer().Serialize(this.Host.NormalizeJson(pair.Value)));
					}
					else
					{
						result = true;
					}
				}
				return result;
			}
		}

		private sealed class ListEntryMatcher
		{
			public string source;

			public string id;

			/// <summary>
			/// Exact ordinal match of both id and list; the list is compared against source.
			/// </summary>
			public bool Matches(VehicleRecord record)
			{
				return record.id == this.id && record.list == this.source;
			}
		}

		/// <summary>
		/// Shared box, so that FolderNameCheck and FolderCreation read the same folder reference,
		/// even one assigned after they were built.
		/// </summary>
		private sealed class FolderHolder
		{
			public ArchiveService.FolderEntry folder;
		}

		private sealed class FolderNameCheck
		{
			public ArchiveService.FolderHolder FolderHolder;

			public string name;

			public string normalized;

			public bool Matches(ArchiveService.FolderEntry entry)
			{
				// Finds a different, non-deleted folder whose name gives the same NormalizeForComparison
				// result as normalized. The held folder is excluded by reference.
				// FolderHolder.folder may be null here.
				return entry != this.FolderHolder.folder && !entry.deleted && ArchiveService.NormalizeForComparison(entry.name) == this.normalized;
			}

			public bool IsLongEnough(ArchiveService.FolderRange range)
			{
				// Needs FolderHolder.folder to be set, or reading .key throws. It is true for the
				// held folder's ranges where JoinKey of name and the range's end id, formatted by
				// FormatId, is longer than 160 characters.
				return range.folder == this.FolderHolder.folder.key && ArchiveService.JoinKey(this.name, ArchiveService.FormatId(range, range.end)).Length > 160;
			}
		}

		private sealed class FolderCreation
		{
			public ArchiveService.FolderNameCheck NameMatcher;

			public ArchiveService.FolderHolder FolderHolder;

			public string key;

			public bool Matches(ArchiveService.FolderEntry entry)
			{
				// The normalized key is compared with both the entry's key and its name, so a key
				// that collides with an existing folder name also matches. NameMatcher and
				// FolderHolder are not read here.
				return ArchiveService.NormalizeForComparison(entry.key) == ArchiveService.NormalizeForComparison(this.key) || ArchiveService.NormalizeForComparison(entry.name) == ArchiveService.NormalizeForComparison(this.key);
			}
		}

		private sealed class FolderLookup
		{
			public string name;

			public string key;

			public bool allowDeleted;

			/// <summary>
			/// Matches needs an exact key and name, and includes deleted entries only when
			/// allowDeleted is set. IsActive and IsDeleted split entries by name alone and ignore
			/// key.
			/// </summary>
			public bool Matches(ArchiveService.FolderEntry entry)
			{
				return entry.key == this.key && entry.name == this.name && (this.allowDeleted || !entry.deleted);
			}

			public bool IsActive(ArchiveService.FolderEntry entry)
			{
				return !entry.deleted && entry.name == this.name;
			}

			public bool IsDeleted(ArchiveService.FolderEntry entry)
			{
				return entry.deleted && entry.name == this.name;
			}
		}

		private sealed class NamePrefixMatcher
		{
			public string name;

			public bool Matches(string value)
			{
				// Ordinal prefix test; a null value throws.
				return value.StartsWith(this.name, StringComparison.Ordinal);
			}
		}

		private sealed class ClonedRecordFactory
		{
			public DeviceConfig copy;

			public ArchiveService Host;

			public object Clone()
			{
				// Returns whatever Host.ReadVehicleLists produces for the captured
				// DeviceConfig.
				return this.Host.ReadVehicleLists(this.copy);
			}
		}

		private sealed class SameIdentityMatcher
		{
			public DeviceConfig Reference;

			public bool Matches(DeviceConfig camera)
			{
				// Both the id and the CameraCapacityIdentity value must agree. A camera with the
				// same id but a different capacity identity does not match.
				return camera.id == this.Reference.id && ArchiveService.CameraCapacityIdentity(camera) == ArchiveService.CameraCapacityIdentity(this.Reference);
			}
		}

		private sealed class RecordChangeMatcher
		{
			public string recordId;

			public Dictionary<string, object> request;

			public bool IsDifferentFrom(StorageModels.VisitorRecord record)
			{
				// True when the record differs in id, in list (request value cc()), or in plate
				// (request value dU()). Plates on both sides go through NormalizePlate before
				// comparison.
				return record.id != this.recordId || record.list != ArchiveService.GetString(this.request, Resources.Messages.cc()) || ArchiveService.NormalizePlate(record.plate) != ArchiveService.NormalizePlate(ArchiveService.GetString(this.request, Resources.Messages.dU()));
			}
		}

		private sealed class FolderRangeProjector
		{
			public Dictionary<string, ArchiveService.FolderEntry> byKey;

			public global::App.Snapshots.FolderRangeQuery<string, string, bool, string, string, int, int, int> Project(ArchiveService.FolderRange range)
			{
				// The dictionary indexer throws KeyNotFoundException when a range names a folder
				// key that is missing from byKey.
				ArchiveService.FolderEntry entry = this.byKey[range.folder];
				// Flattens the folder's name, key and deleted flag together with the range's
				// prefix, suffix, start, end and width into one query value.
				return new global::App.Snapshots.FolderRangeQuery<string, string, bool, string, string, int, int, int>(entry.name, entry.key, entry.deleted, range.prefix, range.suffix, range.start, range.end, range.width);
			}
		}

		private sealed class ActiveFolderByName
		{
			public string folder;

			public bool Matches(ArchiveService.FolderEntry entry)
			{
				// Only non-deleted folders with exactly this name.
				return !entry.deleted && entry.name == this.folder;
			}
		}

		private sealed class FolderMatcher
		{
			public string folder;

			public bool Matches(ArchiveService.FolderRange range)
			{
				// range.folder holds a folder key, as FolderNameCheck.IsLongEnough compares it
				// with FolderEntry.key.
				return range.folder == this.folder;
			}
		}

		private sealed class LocationFilter
		{
			public string location;

			public ArchiveService.LocationResolver locations;

			public bool Matches(ArchiveService.ParkingEvent entry)
			{
				// Status must be CS() or dD(), the entry must not be imported, and the action must
				// be one of five values. The location may equal either the current or the previous
				// registration location, so events that moved a vehicle away from the location are
				// kept too.
				return (entry.status == Resources.Messages.CS() || entry.status == Resources.Messages.dD()) && !ArchiveService.IsImportedRecord(entry) && (entry.action == Resources.Messages.CP() || entry.action == Resources.Messages.Cp() || entry.action == Resources.Messages.CQ() || entry.action == Resources.Messages.Cq() || entry.action == Resources.Messages.CR()) && (string.Equals(entry.registrationLocation, this.location, StringComparison.Ordinal) || string.Equals(entry.previousRegistrationLocation, this.location, StringComparison.Ordinal));
			}

			/// <summary>
			/// Both resolve methods build the same row through ToEventRow; they exist as separate
			/// delegate targets.
			/// </summary>
			public object ResolveRegistration(ArchiveService.ParkingEvent entry)
			{
				return ArchiveService.ToEventRow(entry, this.locations);
			}

			public object ResolvePrevious(ArchiveService.ParkingEvent entry)
			{
				return ArchiveService.ToEventRow(entry, this.locations);
			}
		}

		private sealed class ActionFilter
		{
			public ArchiveService.LocationFilter Parent;

			public string action;

			public bool Matches(ArchiveService.ParkingEvent entry)
			{
				// Narrower than LocationFilter: status CS() only, plus an exact action. Parent is
				// not read.
				return entry.status == Resources.Messages.CS() && entry.action == this.action;
			}
		}

		/// <summary>
		/// receipts is keyed by BuildCacheKey(cameraId, list, plate). originalDates is keyed by the
		/// group key and supplies a fallback registration date.
		/// </summary>
		private sealed class ReceiptBuilder
		{
			public Dictionary<string, ArchiveService.ParkingEvent> receipts;

			public Dictionary<string, string> originalDates;

			/// <summary>
			/// Delegate caches are created lazily on first use with no locking. Concurrent first
			/// calls may each create one; each such delegate points at the same static method.
			/// </summary>
			private static Func<ArchiveService.CameraRecord, DateTimeOffset> registeredAtSelector;

			private static Func<ArchiveService.CameraRecord, string> cameraKeySelector;

			private static Func<ArchiveService.CameraRecord, string> cameraNameSelector;

			private static Func<string, bool> nonEmptyFilter;

			public ArchiveService.PaymentRecord Summarize(IGrouping<string, ArchiveService.CameraRecord> group)
			{
				if (ReceiptBuilder.registeredAtSelector == null)
				{
					ReceiptBuilder.registeredAtSelector = new Func<ArchiveService.CameraRecord, DateTimeOffset>(ReceiptBuilder.RegisteredAtOf);
				}
				// ParseDateOr is given MaxValue as its fallback, so records that fall back sort
				// after every dated record. OrderBy is stable, so ties keep group order. First
				// throws on an empty group.
				ArchiveService.CameraRecord first = group.OrderBy(ReceiptBuilder.registeredAtSelector).First<ArchiveService.CameraRecord>();
				string registeredAt = first.registeredAt;
				if (string.IsNullOrEmpty(registeredAt))
				{
					// Used only when even the earliest record has no date. If the key is absent,
					// TryGetValue leaves registeredAt null.
					this.originalDates.TryGetValue(group.Key, out registeredAt);
				}
				Dictionary<string, decimal> payments = new Dictionary<string, decimal>(StringComparer.Ordinal);
				if (ReceiptBuilder.cameraKeySelector == null)
				{
					ReceiptBuilder.cameraKeySelector = new Func<ArchiveService.CameraRecord, string>(ReceiptBuilder.CameraKeyOf);
				}
				// Distinct keys stop a camera/list/plate combination from adding its receipt
				// twice. Example: records on camera A twice and B once give keys for A and B;
				// receipts of 5 EUR on A and 3 EUR on B total EUR 8.
				foreach (string key in group.Select(ReceiptBuilder.cameraKeySelector).Distinct(StringComparer.Ordinal))
				{
					ArchiveService.ParkingEvent receipt;
					// Receipts without a price, or whose currency equals B(), add nothing.
					if (this.receipts.TryGetValue(key, out receipt) && receipt.price.HasValue && !(receipt.currency == Resources.Messages.B()))
					{
						decimal total;
						// For a currency seen for the first time, TryGetValue leaves total at
						// zero.
						payments.TryGetValue(receipt.currency, out total);
						payments[receipt.currency] = total + receipt.price.Value;
					}
				}
				ArchiveService.PaymentRecord result = new ArchiveService.PaymentRecord();
				// The plate is taken from the earliest-registered record.
				result.plate = first.plate;
				result.registeredAt = registeredAt;
				result.payments = payments;
				if (ReceiptBuilder.cameraNameSelector == null)
				{
					ReceiptBuilder.cameraNameSelector = new Func<ArchiveService.CameraRecord, string>(ReceiptBuilder.CameraNameOf);
				}
				IEnumerable<string> cameraNames = group.Select(ReceiptBuilder.cameraNameSelector);
				if (ReceiptBuilder.nonEmptyFilter == null)
				{
					ReceiptBuilder.nonEmptyFilter = new Func<string, bool>(ReceiptBuilder.IsNonEmpty);
				}
				// Null and empty camera names are dropped, and the rest are de-duplicated
				// ordinally, keeping first-appearance order.
				result.cameras = cameraNames.Where(ReceiptBuilder.nonEmptyFilter).Distinct(StringComparer.Ordinal).ToArray<string>();
				return result;
			}

			private static DateTimeOffset RegisteredAtOf(ArchiveService.CameraRecord record)
			{
				return ArchiveService.ParseDateOr(record.registeredAt, DateTimeOffset.MaxValue);
			}

			private static string CameraKeyOf(ArchiveService.CameraRecord record)
			{
				return ArchiveService.BuildCacheKey(record.cameraId, record.list, record.plate);
			}

			private static string CameraNameOf(ArchiveService.CameraRecord record)
			{
				return record.camera;
			}

			private static bool IsNonEmpty(string value)
			{
				return !string.IsNullOrEmpty(value);
			}
		}

		private sealed class LocationRecordFilter
		{
			public string location;

			public bool Matches(VehicleRecord record)
			{
				// A registration counts when its location matches exactly and its plate is not
				// blank.
				return record.registrationLocation == this.location && !string.IsNullOrWhiteSpace(record.plate);
			}

			public bool Matches(StorageModels.VisitorRecord record)
			{
				// Visitor records also need a matching location and a non-blank plate, and ids
				// starting with gg() are left out.
				return record.location == this.location && !record.id.StartsWith(Resources.Messages.gg(), StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(record.plate);
			}
		}

		/// <summary>
		/// Hand-written iterator. state is -2 for a fresh enumerable, 0 before the first MoveNext,
		/// 1 while walking cameras, 2 and 3 inside a camera's registration list, 4 and 5 inside its
		/// backup records, and -1 when finished. States 3 and 5 mean an item has just been yielded.
		/// </summary>
		private sealed class PlateCameraEnumerator : IEnumerable<ArchiveService.CameraRecord>, IEnumerable, IEnumerator<ArchiveService.CameraRecord>, IDisposable, IEnumerator
		{
			private ArchiveService.CameraRecord currentEntry;

			private int state;

			private int initialThreadId;

			public ArchiveService Host;

			public string location;

			public string RequestedLocation;

			public StorageModels.SyncState Index;

			public DeviceConfig Camera;

			public VehicleRecord CurrentRegistration;

			public ArchiveService.CameraRecord registrationEntry;

			public StorageModels.VisitorRecord CurrentRecord;

			public ArchiveService.CameraRecord recordEntry;

			public Func<VehicleRecord, bool> registrationFilter;

			public Func<StorageModels.VisitorRecord, bool> recordFilter;

			public ArchiveService.LocationRecordFilter Filters;

			public List<DeviceConfig>.Enumerator cameraEnumerator;

			public IEnumerator<VehicleRecord> registrationEnumerator;

			public IEnumerator<StorageModels.VisitorRecord> recordEnumerator;

			[DebuggerHidden]
			IEnumerator<ArchiveService.CameraRecord> IEnumerable<ArchiveService.CameraRecord>.GetEnumerator()
			{
				ArchiveService.PlateCameraEnumerator enumerator;
				// The instance reuses itself only on its creating thread and only while still in
				// state -2; otherwise a new state-0 instance gets Host. In both cases
				// RequestedLocation is copied into location, so the caller sets Host and
				// RequestedLocation on the enumerable.
				if (Environment.CurrentManagedThreadId == this.initialThreadId && this.state == -2)
				{
					this.state = 0;
					enumerator = this;
				}
				else
				{
					enumerator = new ArchiveService.PlateCameraEnumerator(0);
					enumerator.Host = this.Host;
				}
				enumerator.location = this.RequestedLocation;
				return enumerator;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<ArchiveService.CameraRecord>)this).GetEnumerator();
			}

			bool IEnumerator.MoveNext()
			{
				bool finished = false;
				bool result;
				try
				{
					switch (this.state)
					{
					case 0:
						// The delegates are cleared so they bind to the new Filters instance. The
						// backup index is loaded only outside demo mode, and this must happen
						// before the loop reads Index.entries.
						this.state = -1;
						this.registrationFilter = null;
						this.recordFilter = null;
						this.Filters = new ArchiveService.LocationRecordFilter();
						this.Filters.location = this.location;
						if (!this.Host.demo)
						{
							this.Index = this.Host.LoadBackupIndex();
						}
						else
						{
							this.Index = null;
						}
						this.cameraEnumerator = this.Host.cameras.GetEnumerator();
						this.state = 1;
						break;
					// Resuming after a yield returns to the inner enumerator that produced the
					// last item.
					case 3:
						this.state = 2;
						break;
					case 5:
						this.state = 4;
						break;
					default:
						finished = true;
						return false;
					}
					// Drains the current inner enumerator, then moves to the next camera. A
					// non-demo camera that has no index entry changes no state, so the loop simply
					// takes the next camera.
					while (true)
					{
						if (this.state == 2)
						{
							if (this.registrationEnumerator.MoveNext())
							{
								this.CurrentRegistration = this.registrationEnumerator.Current;
								this.registrationEntry = new ArchiveService.CameraRecord();
								this.registrationEntry.plate = this.CurrentRegistration.plate;
								this.registrationEntry.registeredAt = this.CurrentRegistration.registeredAt;
								this.registrationEntry.camera = this.Camera.name;
								this.registrationEntry.cameraId = this.Camera.id;
								this.registrationEntry.list = this.CurrentRegistration.list;
								this.currentEntry = this.registrationEntry;
								this.state = 3;
								result = true;
								break;
							}
							// When the inner enumerator is exhausted it is disposed and the state
							// goes back to 1.
							this.DisposeRegistrationEnumerator();
						}
						else if (this.state == 4)
						{
							if (this.recordEnumerator.MoveNext())
							{
								this.CurrentRecord = this.recordEnumerator.Current;
								this.recordEntry = new ArchiveService.CameraRecord();
								this.recordEntry.plate = this.CurrentRecord.plate;
								this.recordEntry.registeredAt = this.CurrentRecord.registeredAt;
								this.recordEntry.camera = this.Camera.name;
								this.recordEntry.cameraId = this.Camera.id;
								this.recordEntry.list = this.CurrentRecord.list;
								this.currentEntry = this.recordEntry;
								this.state = 5;
								result = true;
								break;
							}
							this.DisposeRecordEnumerator();
						}
						// Host.cameras is read live. Changing that list while this enumeration is
						// in progress makes List<T>.Enumerator.MoveNext throw
						// InvalidOperationException.
						if (!this.cameraEnumerator.MoveNext())
						{
							this.DisposeCameraEnumerator();
							result = false;
							break;
						}
						this.Camera = this.cameraEnumerator.Current;
						if (this.Host.demo)
						{
							if (this.registrationFilter == null)
							{
								this.registrationFilter = new Func<VehicleRecord, bool>(this.Filters.Matches);
							}
							// In demo mode, records come from LoadCameraRecords for every camera,
							// filtered by the registration overload of Filters.Matches.
							this.registrationEnumerator = this.Host.LoadCameraRecords(this.Camera).Where(this.registrationFilter).GetEnumerator();
							this.state = 2;
						}
						else if (this.Index.entries.ContainsKey(this.Camera.id))
						{
							if (this.recordFilter == null)
							{
								this.recordFilter = new Func<StorageModels.VisitorRecord, bool>(this.Filters.Matches);
							}
							// Outside demo mode, each indexed camera's backup file is loaded and
							// its records are filtered by the visitor-record overload.
							this.recordEnumerator = this.Host.LoadBackupFile(this.Camera.id).records.Where(this.recordFilter).GetEnumerator();
							this.state = 4;
						}
					}
					finished = true;
				}
				finally
				{
					// If anything above throws, Dispose releases whichever inner and camera
					// enumerators are open.
					if (!finished)
					{
						((IDisposable)this).Dispose();
					}
				}
				return result;
			}

			ArchiveService.CameraRecord IEnumerator<ArchiveService.CameraRecord>.Current
			{
				[DebuggerHidden]
				get
				{
					return this.currentEntry;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}

			void IDisposable.Dispose()
			{
				// States 1 to 5 hold an open camera enumerator. States 2 and 3 also hold a
				// registration enumerator, and 4 and 5 a record enumerator. The finally block
				// closes the camera enumerator even if an inner Dispose throws. States -2, 0 and
				// -1 hold nothing.
				switch (this.state)
				{
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
					try
					{
						switch (this.state)
						{
						case 2:
						case 3:
							this.DisposeRegistrationEnumerator();
							break;
						}
						switch (this.state)
						{
						case 4:
						case 5:
							this.DisposeRecordEnumerator();
							break;
						}
					}
					finally
					{
						this.DisposeCameraEnumerator();
					}
					break;
				}
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return this.currentEntry;
				}
			}

			[DebuggerHidden]
			public PlateCameraEnumerator(int state)
			{
				// GetEnumerator reuses an instance only when it was constructed with -2. Instances
				// built with 0 start enumerating directly.
				this.state = state;
				this.initialThreadId = Environment.CurrentManagedThreadId;
			}

			private void DisposeCameraEnumerator()
			{
				// Setting -1 first makes any later MoveNext return false.
				this.state = -1;
				this.cameraEnumerator.Dispose();
			}

			private void DisposeRegistrationEnumerator()
			{
				// Returning to state 1 lets the outer loop advance to the next camera.
				this.state = 1;
				if (this.registrationEnumerator != null)
				{
					this.registrationEnumerator.Dispose();
				}
			}

			private void DisposeRecordEnumerator()
			{
				this.state = 1;
				if (this.recordEnumerator != null)
				{
					this.recordEnumerator.Dispose();
				}
			}
		}

		private sealed class CameraIdMatcher
		{
			public string id;

			public bool Matches(DeviceConfig camera)
			{
				// Exact ordinal id match.
				return camera.id == this.id;
			}
		}

		private sealed class CameraIdFinder
		{
			public string id;

			public bool Matches(DeviceConfig camera)
			{
				// Exact ordinal id match, the same test as CameraIdMatcher.
				return camera.id == this.id;
			}
		}

		private sealed class ArchiveFileRequest
		{
			/// <summary>
			/// Host, Account, file and queryParams must all be set before Download runs.
			/// </summary>
			public ArchiveService Host;

			public DeviceConfig Account;

			public string file;

			public Dictionary<string, string> queryParams;

			public byte[] Download()
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(this.Host.BuildCameraUrl(this.Account, this.file, this.queryParams));
				httpWebRequest.Proxy = null;
				// Redirects are not followed, so a 3xx reply reaches the status check and throws
				// with tj() and the numeric code. For 4xx and 5xx replies, GetResponse itself
				// throws WebException before that check.
				httpWebRequest.AllowAutoRedirect = false;
				httpWebRequest.Credentials = new NetworkCredential(this.Account.username, this.Host.DecryptSecret(this.Account));
				Telemetry.ConfigureRequest(httpWebRequest);
				// Assigned after Telemetry.ConfigureRequest, so any PreAuthenticate value that
				// call sets is overridden.
				httpWebRequest.PreAuthenticate = false;
				byte[] content;
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					if (httpWebResponse.StatusCode != HttpStatusCode.OK)
					{
						throw new Exception(Resources.Messages.tj() + (int)httpWebResponse.StatusCode);
					}
					using (Stream responseStream = httpWebResponse.GetResponseStream())
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							// Reads in 8 KiB chunks and checks before writing, so the buffer never
							// grows past 33554432 bytes (32 MiB). Example: with 33,550,000 bytes
							// buffered, an 8,192-byte chunk makes 33,558,192 and throws tK(). A
							// body of exactly 32 MiB is accepted. Content-Length is never
							// consulted.
							byte[] buffer = new byte[8192];
							int count;
							while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0)
							{
								if (count + memoryStream.Length > 33554432L)
								{
									throw new Exception(Resources.Messages.tK());
								}
								memoryStream.Write(buffer, 0, count);
							}
							content = memoryStream.ToArray();
						}
					}
				}
				return content;
			}
		}

		private sealed class ListMatcher
		{
			public string list;

			public bool Matches(VehicleRecord record)
			{
				// Ordinal list equality.
				return record.list == this.list;
			}
		}

		private sealed class CameraListRequest
		{
			public ArchiveService Host;

			public DeviceConfig camera;

			public string list;

			public string plate;

			public List<VehicleRecord> Load()
			{
				// Wraps QueryTrafficRecords for the captured camera, list and plate so it can be
				// passed as a delegate.
				return this.Host.QueryTrafficRecords(this.camera, this.list, this.plate);
			}
		}

		private sealed class ListFilter
		{
			public string list;

			/// <summary>
			/// Both methods test ordinal list equality.
			/// </summary>
			public bool IsInList(VehicleRecord record)
			{
				return record.list == this.list;
			}

			public bool IsInSameList(VehicleRecord record)
			{
				return record.list == this.list;
			}
		}

		private sealed class LocationNormalizer
		{
			public ArchiveService.LocationResolver locations;

			public VehicleRecord Relocate(VehicleRecord record)
			{
				// ApplyLocation is given the result of Clone and its return value is passed back.
				return this.locations.ApplyLocation(record.Clone());
			}
		}

		private sealed class PlateListMatcher
		{
			public string plate;

			public string list;

			/// <summary>
			/// Matches needs both list and plate. MatchesPlate and MatchesPlateOnly test the plate
			/// alone. All comparisons are ordinal and case-sensitive.
			/// </summary>
			public bool Matches(VehicleRecord record)
			{
				return record.list == this.list && record.plate == this.plate;
			}

			public bool MatchesPlate(VehicleRecord record)
			{
				return record.plate == this.plate;
			}

			public bool MatchesPlateOnly(VehicleRecord record)
			{
				return record.plate == this.plate;
			}
		}

		private sealed class ClientDisconnector
		{
			public TcpClient Client;

			public ArchiveService Host;

			public void Disconnect()
			{
				// Runs Host.HandleClient on the captured client.
				this.Host.HandleClient(this.Client);
			}
		}

		/// <summary>
		/// ApiScope, RequestInfo and ConnectionScope are shared objects. The router and the command
		/// classes hold references to the same instances, so they all see one host, client, path,
		/// parameter set and license.
		/// </summary>
		private sealed class ApiScope
		{
			public ArchiveService Host;

			public TcpClient client;
		}

		private sealed class RequestInfo
		{
			public string path;
		}

		private sealed class ConnectionScope
		{
			public Dictionary<string, object> parameters;

			public string license;
		}

		private sealed class SetupAccountCommand
		{
			public ArchiveService.ConnectionScope Context;

			public ArchiveService.RequestInfo Request;

			public ArchiveService.ApiScope Client;

			public string setupEmail;

			public UserSession initial;

			public object Execute()
			{
				// Passes the aA() and Ey() parameters plus setupEmail to SetupFirstAdmin. The out
				// session is stored in initial and can be read after Execute returns.
				return this.Client.Host.accounts.SetupFirstAdmin(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aA()), ArchiveService.GetString(this.Context.parameters, Resources.Messages.Ey()), out this.initial, this.setupEmail);
			}
		}

		private sealed class MobileAccountCommand
		{
			public ArchiveService.ConnectionScope Context;

			public ArchiveService.RequestInfo Request;

			public ArchiveService.ApiScope Client;

			public UserSession mobileUser;

			public object Execute()
			{
				// Redeems the invite given in the GM() parameter; the resulting session is stored
				// in mobileUser.
				return this.Client.Host.accounts.RedeemInvite(ArchiveService.GetString(this.Context.parameters, Resources.Messages.GM()), out this.mobileUser);
			}
		}

		private sealed partial class ApiRouter
		{
			/// <summary>
			/// Context, Request, Client and current must be set before Route runs. Several routes
			/// dereference current.username or current.role.
			/// </summary>
			public ArchiveService.ConnectionScope Context;

			public ArchiveService.RequestInfo Request;

			public ArchiveService.ApiScope Client;

			public UserSession current;

			private static Func<IPAddress, bool> ipv4Filter;

			private static Func<DeviceConfig, global::App.Snapshots.NamedLocation<string, string, string>> cameraTupleSelector;

			public object Route()
			{
				object result;
				// Checks run in order, and the prefix routes (Hr, tk, Kc, Kd, jk) are tested
				// before some exact paths. A path that matches an earlier prefix never reaches a
				// later comparison, and a path matching nothing throws with Hw().
				if (this.Request.path.StartsWith(Resources.Messages.Hr(), StringComparison.Ordinal))
				{
					result = this.Client.Host.HandleFolderRoute(this.Request.path, this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KG())
				{
					result = this.Client.Host.AddIdRange(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KI())
				{
					result = this.Client.Host.QueryEvents(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.Ki())
				{
					// The camera comes from FindCameraById using the aZ() parameter and is passed
					// on as returned.
					result = this.Client.Host.SubmitOwnerChange(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())), this.Context.parameters, this.current.username);
				}
				else if (this.Request.path.StartsWith(Resources.Messages.tk()))
				{
					result = this.Client.Host.HandleCapacityAction(this.Request.path.Substring(Resources.Messages.tk().Length), this.Context.parameters, this.current);
				}
				else if (this.Request.path.StartsWith(Resources.Messages.Kc()))
				{
					result = this.Client.Host.HandleCloudAction(this.Request.path, this.Context.parameters, this.Context.license);
				}
				else if (this.Request.path.StartsWith(Resources.Messages.Kd()))
				{
					// Tells HandleUpdateCommand whether the remote end is a loopback address. The
					// IPEndPoint cast holds because the client is a TCP socket.
					result = this.Client.Host.HandleUpdateCommand(this.Request.path, this.Context.parameters, IPAddress.IsLoopback(((IPEndPoint)this.Client.client.Client.RemoteEndPoint).Address));
				}
				else if (this.Request.path.StartsWith(Resources.Messages.jk()))
				{
					result = this.Client.Host.HandleCommand(this.Request.path, this.Context.parameters, this.current.username);
				}
				else if (this.Request.path == Resources.Messages.Ke())
				{
					result = this.Client.Host.SetUpdateMode(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.Gt())
				{
					result = this.Client.Host.SaveLogoSettings(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KE())
				{
					result = this.Client.Host.ProbeCamera(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.jZ())
				{
					result = this.Client.Host.BuildReceiptReport(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KH())
				{
					result = this.Client.Host.CollectPlateMatches(this.Context.parameters, false);
				}
				else if (this.Request.path == Resources.Messages.GR())
				{
					result = this.Client.Host.SaveLicense(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.jy())
				{
					result = this.Client.Host.QueryHistory(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KB())
				{
					result = this.Client.Host.CreateRecord(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())), this.Context.parameters, this.current.username);
				}
				else if (this.Request.path == Resources.Messages.Ka())
				{
					result = this.Client.Host.GetRecordForEdit(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())), this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.dw() || this.Request.path == Resources.Messages.dX())
				{
					result = this.Client.Host.PrepareAndSubmitRecord(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())), this.Context.parameters, this.current.username, this.Request.path == Resources.Messages.dX(), false);
				}
				else if (this.Request.path == Resources.Messages.tL())
				{
					result = new UserList<object>(this.Client.Host.accounts.GetUserDetails());
				}
				else if (this.Request.path == Resources.Messages.Gv())
				{
					// The user name comes from cU() and the second argument from aA(). The flag is
					// true unless DH() equals Dh(), and tl() is replaced by Mk() when it equals
					// B(). The optional tM() value is serialized and deserialized again to turn
					// the parsed JSON into string[]; when it is absent, null is passed.
					this.Client.Host.accounts.CreateOrUpdateUser(ArchiveService.GetString(this.Context.parameters, Resources.Messages.cU()), ArchiveService.GetString(this.Context.parameters, Resources.Messages.aA()), ArchiveService.GetString(this.Context.parameters, Resources.Messages.DH()) != Resources.Messages.Dh(), (ArchiveService.GetString(this.Context.parameters, Resources.Messages.tl()) == Resources.Messages.B()) ? Resources.Messages.Mk() : ArchiveService.GetString(this.Context.parameters, Resources.Messages.tl()), this.Context.parameters.ContainsKey(Resources.Messages.tM()) ? ArchiveService.CreateSerializer().Deserialize<string[]>(ArchiveService.CreateSerializer().Serialize(this.Context.parameters[Resources.Messages.tM()])) : null);
					result = new UserList<object>(this.Client.Host.accounts.GetUserDetails());
				}
				else if (this.Request.path == Resources.Messages.Gw() || this.Request.path == Resources.Messages.Gx())
				{
					// Deleting or restoring requires aC() to equal Cz(), or tm() is thrown. The
					// Gw() path passes true and Gx() passes false.
					if (ArchiveService.GetString(this.Context.parameters, Resources.Messages.aC()) != Resources.Messages.Cz())
					{
						throw new Exception(Resources.Messages.tm());
					}
					this.Client.Host.accounts.SetUserDeleted(ArchiveService.GetString(this.Context.parameters, Resources.Messages.cU()), this.Request.path == Resources.Messages.Gw());
					result = new UserList<object>(this.Client.Host.accounts.GetUserDetails());
				}
				else if (this.Request.path == Resources.Messages.Gy())
				{
					InviteLinkBuilder inviteLinks = new InviteLinkBuilder();
					inviteLinks.Helpers = this;
					inviteLinks.Connection = this.Context;
					inviteLinks.Session = this.Request;
					inviteLinks.Api = this.Client;
					// The invite is created from the cU() and tN() parameters and the connection
					// license.
					inviteLinks.invite = this.Client.Host.accounts.CreateInvite(ArchiveService.GetString(this.Context.parameters, Resources.Messages.cU()), ArchiveService.GetString(this.Context.parameters, Resources.Messages.tN()), this.Context.license);
					// Uses the local port of this connection, so every link points at the port the
					// request arrived on.
					inviteLinks.port = ((IPEndPoint)this.Client.client.Client.LocalEndPoint).Port;
					IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
					if (ApiRouter.ipv4Filter == null)
					{
						ApiRouter.ipv4Filter = new Func<IPAddress, bool>(ApiRouter.IsExternalAddress);
					}
					// Each host address that passes IsExternalAddress becomes one URL through
					// BuildInviteUrl. The list can be empty if no address passes.
					string[] urls = hostAddresses.Where(ApiRouter.ipv4Filter).Select(new Func<IPAddress, string>(inviteLinks.BuildInviteUrl)).ToArray<string>();
					result = new ShareLinkInfo<string[], int>(urls, 15);
				}
				else if (this.Request.path == Resources.Messages.Gz())
				{
					this.Client.Host.accounts.DisableDevice(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ()));
					result = new UserList<object>(this.Client.Host.accounts.GetUserDetails());
				}
				else if (this.Request.path == Resources.Messages.tn())
				{
					object settings;
					// Users whose role is not EQ() get id/name/location triples and logo settings.
					// They get the license only with the KL() permission or as admin; otherwise
					// null. EQ() users get camera summaries, update state, logo settings and the
					// license.
					if (this.current.role != Resources.Messages.EQ())
					{
						List<DeviceConfig> cameras = this.Client.Host.cameras;
						if (ApiRouter.cameraTupleSelector == null)
						{
							ApiRouter.cameraTupleSelector = new Func<DeviceConfig, global::App.Snapshots.NamedLocation<string, string, string>>(ApiRouter.ToCameraTriple);
						}
						settings = new CameraLocationSettings<global::App.Snapshots.NamedLocation<string, string, string>[], ArchiveService.CameraList, ArchiveService.LicenseInfo>(cameras.Select(ApiRouter.cameraTupleSelector).ToArray<global::App.Snapshots.NamedLocation<string, string, string>>(), this.Client.Host.LoadLogoSettings(), (AccountStore.HasPermission(this.current, Resources.Messages.KL()) || AccountStore.IsAdmin(this.current)) ? this.Client.Host.LoadLicense() : null);
					}
					else
					{
						settings = new CameraPreferences<object, ArchiveService.AutomaticStatus, ArchiveService.CameraList, ArchiveService.LicenseInfo>(this.Client.Host.ListCameraSummaries(), this.Client.Host.LoadUpdateState(), this.Client.Host.LoadLogoSettings(), this.Client.Host.LoadLicense());
					}
					result = settings;
				}
				else if (this.Request.path == Resources.Messages.GQ())
				{
					result = this.Client.Host.UpsertCamera(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.KK())
				{
					result = this.Client.Host.CaptureCameraSnapshot(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())));
				}
				else if (this.Request.path == Resources.Messages.Kj())
				{
					SnapshotLoader loader = new SnapshotLoader();
					loader.Helpers = this;
					loader.Connection = this.Context;
					loader.Session = this.Request;
					loader.Api = this.Client;
					// The camera is deep-copied by a serialize/deserialize round trip.
					// LoadSnapshot, run through RunWithoutLock, then works on an object that
					// shares no references with the cameras list.
					loader.copy = ArchiveService.CreateSerializer().Deserialize<DeviceConfig>(ArchiveService.CreateSerializer().Serialize(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ()))));
					result = this.Client.Host.RunWithoutLock<object>(new Func<object>(loader.LoadSnapshot));
				}
				else if (this.Request.path == Resources.Messages.aW())
				{
					result = this.Client.Host.CreateOrFindJob(this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.av())
				{
					// The same round-trip copy is made, so BuildSnapshotView works on a detached
					// camera.
					DeviceConfig camera = ArchiveService.CreateSerializer().Deserialize<DeviceConfig>(ArchiveService.CreateSerializer().Serialize(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ()))));
					result = this.Client.Host.BuildSnapshotView(camera, this.Context.parameters);
				}
				else if (this.Request.path == Resources.Messages.dT())
				{
					result = this.Client.Host.CreateReservation(this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ())), this.Context.parameters, false);
				}
				else
				{
					if (!(this.Request.path == Resources.Messages.Gq()))
					{
						// Any path not matched by an earlier branch or by Gq() ends here.
						throw new Exception(Resources.Messages.Hw());
					}
					DeviceConfig removed = this.Client.Host.FindCameraById(ArchiveService.GetString(this.Context.parameters, Resources.Messages.aZ()));
					// Snapshots and the stored camera are released by id before the object leaves
					// the in-memory list.
					this.Client.Host.ReleaseSnapshots(removed.id);
					this.Client.Host.RemoveCameraCapacity(removed.id);
					this.Client.Host.cameras.Remove(removed);
					// Outside demo mode the shortened list is saved; in demo mode the archive
					// camera configuration is refreshed instead. Both branches return the updated
					// summaries.
					if (!this.Client.Host.demo)
					{
						this.Client.Host.SaveCameras();
					}
					else
					{
						this.Client.Host.RefreshArchiveCameraConfiguration();
					}
					result = new global::App.Models.CameraList<object>(this.Client.Host.ListCameraSummaries());
				}
				return result;
			}
		}
	}
}
