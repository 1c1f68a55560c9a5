/*
 * Small holder classes that each bundle the few values one predicate or deferred action needs, so
 * that the action can be handed around as a single delegate. Most are matchers used as LINQ
 * predicates over cameras, vehicle rows and plate records; the rest run one call on the service or
 * host when invoked. Every field is public and set by the creator, and each method reads those
 * fields only when it is called. A field left unset fails with a null reference at call time, not
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CameraArchive {
    internal partial class ArchiveService : IDisposable {
        private sealed partial class ApiRouter {
            /// <summary>
            /// True only for IPv4 addresses other than loopback, so every IPv6 address is rejected.
            /// </summary>
            private static bool IsExternalAddress(IPAddress address) {
                return address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address);
            }

            private static global::App.Snapshots.NamedLocation<string, string, string> ToCameraTriple(DeviceConfig camera) {
                return new global::App.Snapshots.NamedLocation<string, string, string>(camera.id, camera.name, camera.location);
            }

            private sealed class InviteLinkBuilder {
                public ApiRouter Helpers;
                public ConnectionScope Connection;
                public RequestInfo Session;
                public ApiScope Api;
                public string invite;
                public int port;

                /// <summary>
                /// Joins the resource fragments with the address, port, host key and invite token,
                /// in that fixed order. Port and invite must be set before the call, and the
                /// address is written through its ToString form.
                /// </summary>
                public string BuildInviteUrl(IPAddress address) {
                    return string.Concat(new object[] {
                        Resources.Messages.ic(), address, Resources.Messages.iD(), port,
                        Resources.Messages.Px(), Api.Host.key, Resources.Messages.Ue(), invite
                    });
                }
            }

            private sealed class SnapshotLoader {
                public ApiRouter Helpers;
                public ConnectionScope Connection;
                public RequestInfo Session;
                public ApiScope Api;
                public DeviceConfig copy;

                /// <summary>
                /// Nothing is processed when the loader is built; the request for the copied camera
                /// runs only when this method is called.
                /// </summary>
                public object LoadSnapshot() {
                    return Api.Host.ReadVehicleLists(copy);
                }
            }
        }

        private sealed class CameraImageFetcher {
            public ApiRouter Helpers;
            public ConnectionScope Connection;
            public RequestInfo Session;
            public ApiScope Api;
            public DeviceConfig cameraCopy;

            /// <summary>
            /// Demo mode always returns the embedded resource and never contacts a camera.
            /// Otherwise a camera for which IsSameVendor is false is read through FetchCameraFile,
            /// and the others go through FetchPreviewFrame.
            /// </summary>
            public byte[] FetchImage() {
                if (!Api.Host.demo) {
                    if (!IsSameVendor(cameraCopy)) {
                        // The channel is sent as its decimal text, so channel 2 becomes "2".
                        return Api.Host.FetchCameraFile(cameraCopy, Resources.Messages.tO(), new Dictionary<string, string> {
                            { Resources.Messages.BP(), cameraCopy.channel.ToString() }
                        });
                    }
                    return Api.Host.FetchPreviewFrame(cameraCopy);
                }
                return Api.Host.LoadEmbeddedResource(Resources.Messages.to());
            }
        }

        private sealed class ExistingPlatesContext {
            public Dictionary<string, string> existing;

            /// <summary>
            /// The dictionary indexer throws KeyNotFoundException when the key is absent; no
            /// fallback value is returned.
            /// </summary>
            public string GetExisting(string key) {
                return existing[key];
            }
        }

        private sealed class PlateHolder {
            public string plate;
        }

        private sealed class ListPlateMatcher {
            public PlateHolder Plates;
            public string list;

            /// <summary>
            /// The list must match exactly and case-sensitively. Only the record plate is trimmed
            /// before the case-insensitive compare, so " ab123 " matches "AB123" but not " AB123"
            /// held in Plates.plate.
            /// </summary>
            public bool Matches(VehicleRecord record) {
                return record.list == list && string.Equals(record.plate.Trim(), Plates.plate, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class CameraPlateContext {
            public string plate;
            public Dictionary<string, object> Properties;

            /// <summary>
            /// True for a record whose normalised registrationLocation equals the normalised dn()
            /// property, while its trimmed plate differs from this plate.
            /// </summary>
            public bool MatchesRegistration(VehicleRecord record) {
                return NormalizeForComparison(record.registrationLocation) == NormalizeForComparison(GetString(Properties, Resources.Messages.dn()))
                    && !string.Equals(record.plate.Trim(), plate, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class JobWriteDispatcher {
            public ArchiveService Service;
            public ExcelJob job;

            /// <summary>
            /// The flag is raised under the shared gate before persisting, so other code checking
            /// it sees the write as dispatched. If PersistJob throws, the flag is cleared under the
            /// same gate and the exception is rethrown unchanged.
            /// </summary>
            public void DispatchWrite() {
                lock (Service.excelJobsGate) {
                    job.writeDispatched = true;
                }
                try {
                    Service.PersistJob(job);
                } catch {
                    lock (Service.excelJobsGate) {
                        job.writeDispatched = false;
                    }
                    throw;
                }
            }
        }

        private sealed class JobPersistCapture {
            public ExcelJob job;

            /// <summary>
            /// Selects jobs with a different id whose state is not the lb() value.
            /// </summary>
            public bool IsOtherJob(ExcelJob other) {
                return other.id != job.id && other.state != Resources.Messages.lb();
            }
        }

        private sealed class CameraRowMatcher {
            public DeviceConfig Camera;

            public bool MatchesCamera(CameraInfo row) {
                return row.cameraId == Camera.id;
            }
        }

        private sealed class ParkedVehicleCapture {
            public CameraRowMatcher CameraMatcher;
            public CameraInfo Vehicle;

            /// <summary>
            /// Plates are compared case-insensitively without trimming, unlike ListPlateMatcher.
            /// </summary>
            public bool MatchesPlate(VehicleRecord record) {
                return string.Equals(record.plate, Vehicle.plate, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DocumentCapture {
            public StorageModels.CaptureBatch doc;

            public bool MatchesSource(CameraInfo row) {
                return row.cameraId == doc.sourceId;
            }
        }

        private sealed class ArgumentMatcher {
            public string[] Arguments;

            /// <summary>
            /// Arguments needs at least five entries. When entry 4 equals B(), cameras match by
            /// name against entry 3 ignoring case; otherwise the camera ip must equal entry 4
            /// exactly.
            /// </summary>
            public bool MatchesArgs(DeviceConfig camera) {
                if (Arguments[4] == Resources.Messages.B()) {
                    return string.Equals(camera.name, Arguments[3], StringComparison.OrdinalIgnoreCase);
                }
                return camera.ip == Arguments[4];
            }
        }

        private sealed class OwnershipFilter {
            public ArchiveService Service;
            public Dictionary<string, object> Properties;
            public string actor;

            public bool MatchesOwner(DeviceConfig camera) {
                // When the DR() property equals B(), every camera passes; otherwise only the
                // camera whose id equals that property does.
                return GetString(Properties, Resources.Messages.DR()) == Resources.Messages.B() || camera.id == GetString(Properties, Resources.Messages.DR());
            }

            public bool MatchesOwner(CameraInfo row) {
                return GetString(Properties, Resources.Messages.DR()) == Resources.Messages.B() || row.cameraId == GetString(Properties, Resources.Messages.DR());
            }
        }

        private sealed class JobGroup {
            public OwnershipFilter Filter;
            public StorageModels.CaptureBatch doc;

            /// <summary>
            /// A new matcher is built for each row. The row counts when any record in doc has its
            /// plate, ignoring case, and an id not starting with the gg() prefix.
            /// </summary>
            public bool AnyRecordMatches(CameraInfo row) {
                RecordPlateMatcher matcher = new RecordPlateMatcher();
                matcher.Parent = this;
                matcher.Owner = Filter;
                matcher.Vehicle = row;
                return doc.records.Any(matcher.MatchesRecord);
            }

            private sealed class RecordPlateMatcher {
                public JobGroup Parent;
                public OwnershipFilter Owner;
                public CameraInfo Vehicle;

                public bool MatchesRecord(StorageModels.VisitorRecord record) {
                    return string.Equals(record.plate, Vehicle.plate, StringComparison.OrdinalIgnoreCase) && !record.id.StartsWith(Resources.Messages.gg());
                }
            }
        }

        private sealed class PendingVehicleUpdater {
            public OwnershipFilter Owner;
            public ExcelPlan plan;
            public Dictionary<string, CameraInfo> pending;
            public ExcelJob job;

            public bool ShouldKeep(CameraInfo row) {
                // The key is checked before the indexer is used, so a missing key keeps the row
                // without throwing. A row is dropped only when a pending draft exists for its
                // camera and plate and DraftsMatch accepts it.
                return !pending.ContainsKey(BuildPlateKey(row.cameraId, row.plate))
                    || !DraftsMatch(pending[BuildPlateKey(row.cameraId, row.plate)], row);
            }

            /// <summary>
            /// Owner supplies both the service and the actor, so it must be set along with plan and
            /// job.
            /// </summary>
            public void Apply() {
                Owner.Service.ProcessRows(job, plan.rows, Owner.actor);
            }
        }

        private sealed class VehicleCameraMatcher {
            public CameraInfo vehicle;

            public bool MatchesVehicleCamera(DeviceConfig camera) {
                return camera.id == vehicle.cameraId;
            }
        }

        private sealed class RowProcessingContext {
            public ArchiveService Service;
            public string actor;
        }

        private sealed class RowContext {
            public RowProcessingContext Context;
            public CameraInfo Vehicle;

            public bool RunSync() {
                return Context.Service.ProcessVehicle(Vehicle, Context.actor);
            }
        }

        private sealed class PlateRecordMatcher {
            public DeviceConfig Camera;
            public Dictionary<string, object> Properties;
            public ArchiveService Service;
            public CameraInfo Vehicle;

            /// <summary>
            /// Both plate predicates compare case-insensitively without trimming.
            /// </summary>
            public bool MatchesVehiclePlate(VehicleRecord record) {
                return string.Equals(record.plate, Vehicle.plate, StringComparison.OrdinalIgnoreCase);
            }

            public bool MatchesPlateRecord(VehicleRecord record) {
                return string.Equals(record.plate, Vehicle.plate, StringComparison.OrdinalIgnoreCase);
            }

            public object LoadRecord() {
                // Passes true as the third argument of CreateReservation and returns its result as
                // an object.
                return Service.CreateReservation(Camera, Properties, true);
            }
        }
    }
}
