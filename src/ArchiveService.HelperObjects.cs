/*
 * Members and small helper objects that other parts of the service call: row readers, matchers,
 * projections for the cloud upload and the work items handed to the thread pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using App.Snapshots;
using Resources;

namespace CameraArchive
{
    internal partial class ArchiveService
    {
        /// <summary>
        /// Every registration and stored record of the cameras, filtered to one location.
        /// </summary>
        private IEnumerable<CameraRecord> ReadRows(string location) { return new PlateCameraEnumerator(-2) { Host = this, RequestedLocation = location }; }

        private static string PlateOf(Dictionary<string, string> row) { return FirstNonEmpty(row, Messages.bC()); }

        /// <summary>
        /// Lists the files the backup folders hold: the application backups under the install
        /// folder and the per-camera backups under the data folder, each named by its path
        /// relative to its folder (a per-camera backup lies in its camera's subfolder).
        /// </summary>
        private object QueryBackups(Dictionary<string, object> request)
        {
            return new[] { ApplicationBackupFolder, BackupFolder }.Where(Directory.Exists).SelectMany(folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal).Select(path => new { folder = folder, name = path.Substring(folder.Length + 1), bytes = new FileInfo(path).Length, savedUtc = File.GetLastWriteTimeUtc(path).ToString(Messages.p()) })).ToArray();
        }

        /// <summary>
        /// The camera's clock, or null when it cannot be read, so a fetch goes on without it.
        /// </summary>
        private DateTime? QueryCameraClock(ArchiveSnapshotJob job) { try { return GetDeviceTime(job.camera); } catch { return null; } }

        /// <summary>
        /// Writes one JSON reply with the caller's session cookie; run with gate released.
        /// </summary>
        private sealed class AgentWriteJob
        {
            public NetworkStream stream;
            public string payload, renewal;

            public bool Write() { WriteTextResponse(stream, 200, Messages.aw(), payload, renewal); return true; }
        }

        private sealed class AvailabilityJobRunner
        {
            public ArchiveService service;
            public ArchiveAvailabilityJob job;

            public void Run(object state) { service.RunLocalAvailabilityJob(job); }
        }

        /// <summary>
        /// Reads the rows of one stored window shard by shard, keeping those inside the range and
        /// plate; a shard that is missing, unreadable or from another document throws.
        /// </summary>
        private sealed class ArchiveRowEnumerator : IEnumerable<Dictionary<string, string>>
        {
            public ArchiveService owner;
            public DeviceConfig camera;
            public ArchiveDocument local;
            public ArchiveWindow window;
            public DateTime start, end;
            public string plate;

            public ArchiveRowEnumerator(int state) { }

            public IEnumerator<Dictionary<string, string>> GetEnumerator()
            {
                foreach (var shard in window.shards)
                {
                    ArchiveDocument content;
                    try { content = owner.LoadCachedDocument(camera.id, shard); }
                    catch (IOException error) { throw new ArchiveException(error.Message); }
                    if (content.kind != Messages.Bv() || content.identity != local.identity || content.source != local.source || content.plate != local.plate || content.bucket != local.bucket) throw new ArchiveException(Messages.bK());
                    foreach (var row in content.rows) if (owner.IsWithinFilter(row, start, end, plate)) yield return row;
                }
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        private sealed class ChannelFetchContext
        {
            public DeviceConfig Device;
            public int channel;
            public ArchiveService Owner;

            public byte[] FetchSnapshotJpeg() { return Owner.FetchCameraFile(Device, Messages.tO(), new Dictionary<string, string> { { Messages.BP(), channel.ToString() } }); }
        }

        /// <summary>
        /// Turns history events into the rows the cloud keeps: receipts and the action log.
        /// </summary>
        private sealed class RowProjector
        {
            public ArchiveService owner;
            public LocationResolver locations;

            public VehicleSighting<string, string, string, string, string, string, string, string, decimal?, string, string> ToSighting(ParkingEvent e)
            {
                return new VehicleSighting<string, string, string, string, string, string, string, string, decimal?, string, string>(e.id, e.time, e.action, e.camera, e.plate, e.list, e.ownerName, e.phoneNumber, e.price, e.currency, locations.ResolveName(e.registrationLocation));
            }

            public ActionLogEntry<string, string, string, string, string, string, string, string, string, string> ToActionEntry(ParkingEvent e)
            {
                return new ActionLogEntry<string, string, string, string, string, string, string, string, string, string>(e.id, e.time, e.actor, e.action, e.camera, e.plate, e.list, e.status, e.targetList, e.note);
            }
        }

        /// <summary>
        /// One cloud command on its way through the handlers the router uses for the same job;
        /// MatchesRecord finds the record it leaves behind: its plate in its target list dV() (a
        /// move) or its list cc().
        /// </summary>
        private sealed class ConfigRowMatcher
        {
            public ArchiveService owner;
            public UserSession user;
            public Dictionary<string, object> input, request;
            public DeviceConfig camera;
            public string operation;

            public object RunImport() { return owner.CreateReservation(camera, request, false); }

            public object RunChange() { return owner.PrepareAndSubmitRecord(camera, request, user.username, operation == Messages.dN(), false); }

            public bool MatchesRecord(StorageModels.VisitorRecord record) { return record.list == (GetString(request, Messages.dV()) == Messages.B() ? GetString(request, Messages.cc()) : GetString(request, Messages.dV())) && NormalizePlate(record.plate) == NormalizePlate(GetString(request, Messages.Bj())); }
        }

        /// <summary>
        /// A phone field is in use when some existing record holds a value in it, the same test
        /// ParseParkingRecord's FirstNonEmpty makes when it reads the phone.
        /// </summary>
        private sealed class ExistingFieldFinder
        {
            public List<VehicleRecord> existing;

            public bool HasField(string field) { return existing.Any(record => record.raw is IDictionary raw && !string.IsNullOrWhiteSpace(Convert.ToString(raw[field]))); }
        }
    }
}
