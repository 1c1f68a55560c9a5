/*
 * Result holders: each takes its values once, through the constructor, and exposes them through
 * read-only properties, so the serializer writes them under these names.
 */
namespace App.Models
{
    internal sealed class AccountAccess<TUsername,TEnabled,TOnlineEnabled,TPermissions>
    {
        public AccountAccess(TUsername username, TEnabled enabled, TOnlineEnabled onlineEnabled, TPermissions permissions)
        {
            this.username = username;
            this.enabled = enabled;
            this.onlineEnabled = onlineEnabled;
            this.permissions = permissions;
        }

        public TUsername username { get; }
        public TEnabled enabled { get; }
        public TOnlineEnabled onlineEnabled { get; }
        /// <summary>
        /// Takes five positional arguments in the order username, salt, verifier, permissions,
        /// canSignIn. When two type arguments are the same type, swapping their arguments still
        /// compiles, so every call site must keep this order.
        /// </summary>
        public TPermissions permissions { get; }
    }

    internal sealed class AccountCredentials<TUsername,TSalt,TVerifier,TPermissions,TCanSignIn>
    {
        public AccountCredentials(TUsername username, TSalt salt, TVerifier verifier, TPermissions permissions, TCanSignIn canSignIn)
        {
            this.username = username;
            this.salt = salt;
            this.verifier = verifier;
            this.permissions = permissions;
            this.canSignIn = canSignIn;
        }

        public TUsername username { get; }
        public TSalt salt { get; }
        public TVerifier verifier { get; }
        public TPermissions permissions { get; }
        /// <summary>
        /// With all three type arguments as string, new
        /// DeviceLastSeen&lt;string,string,string&gt;(label, id, time) compiles yet stores the
        /// label under id. Argument order is the only guard.
        /// </summary>
        public TCanSignIn canSignIn { get; }
    }

    internal sealed class DeviceLastSeen<TId,TLabel,TLastSeenUtc>
    {
        public DeviceLastSeen(TId id, TLabel label, TLastSeenUtc lastSeenUtc)
        {
            this.id = id;
            this.label = label;
            this.lastSeenUtc = lastSeenUtc;
        }

        public TId id { get; }
        public TLabel label { get; }
        /// <summary>
        /// There is no Equals or GetHashCode override, so two instances with identical values are
        /// still unequal under default equality and count as distinct dictionary keys.
        /// </summary>
        public TLastSeenUtc lastSeenUtc { get; }
    }

    internal sealed class UserRoleSummary<TUsername,TRole,TPermissions,TEnabled,TDeleted,TDevices>
    {
        public UserRoleSummary(TUsername username, TRole role, TPermissions permissions, TEnabled enabled, TDeleted deleted, TDevices devices)
        {
            this.username = username;
            this.role = role;
            this.permissions = permissions;
            this.enabled = enabled;
            this.deleted = deleted;
            this.devices = devices;
        }

        public TUsername username { get; }
        public TRole role { get; }
        public TPermissions permissions { get; }
        public TEnabled enabled { get; }
        public TDeleted deleted { get; }
        /// <summary>
        /// Each argument reference is stored as given, with no copy. A mutable permissions value
        /// passed in stays shared with the caller.
        /// </summary>
        public TDevices devices { get; }
    }

    internal sealed class UserAccount<TUsername,TPassword,TRole,TPermissions,TEnabled,TDeleted>
    {
        public UserAccount(TUsername username, TPassword password, TRole role, TPermissions permissions, TEnabled enabled, TDeleted deleted)
        {
            this.username = username;
            this.password = password;
            this.role = role;
            this.permissions = permissions;
            this.enabled = enabled;
            this.deleted = deleted;
        }

        public TUsername username { get; }
        public TPassword password { get; }
        public TRole role { get; }
        public TPermissions permissions { get; }
        public TEnabled enabled { get; }
        /// <summary>
        /// Wraps a single value under one property, so the serialized output is an object with a
        /// cameras key rather than a bare value.
        /// </summary>
        public TDeleted deleted { get; }
    }

    internal sealed class CameraList<TCameras>
    {
        public CameraList(TCameras cameras)
        {
            this.cameras = cameras;
        }

        /// <summary>
        /// count is taken as given and is not derived from content, so the two disagree if the
        /// caller passes mismatched values.
        /// </summary>
        public TCameras cameras { get; }
    }

    internal sealed class EncodedFile<TFileName,TContent,TCount>
    {
        public EncodedFile(TFileName fileName, TContent content, TCount count)
        {
            this.fileName = fileName;
            this.content = content;
            this.count = count;
        }

        public TFileName fileName { get; }
        public TContent content { get; }
        /// <summary>
        /// A single-value wrapper like CameraList. The property has no setter, so the job id cannot
        /// change after construction.
        /// </summary>
        public TCount count { get; }
    }

    internal sealed class EntityKey<TJobId>
    {
        public EntityKey(TJobId jobId)
        {
            this.jobId = jobId;
        }

        /// <summary>
        /// total and written are independent type arguments, and nothing here keeps written at or
        /// below total.
        /// </summary>
        public TJobId jobId { get; }
    }

    internal sealed class ExistingRows<TTotal,TWritten>
    {
        public ExistingRows(TTotal total, TWritten written)
        {
            this.total = total;
            this.written = written;
        }

        public TTotal total { get; }
        /// <summary>
        /// The three counts and the message are stored as given, with no check between them.
        /// </summary>
        public TWritten written { get; }
    }

    internal sealed class ImportReport<TRows,TSkippedDuplicates,TWritten,TRegistered,TMessage>
    {
        public ImportReport(TRows rows, TSkippedDuplicates skippedDuplicates, TWritten written, TRegistered registered, TMessage message)
        {
            this.rows = rows;
            this.skippedDuplicates = skippedDuplicates;
            this.written = written;
            this.registered = registered;
            this.message = message;
        }

        public TRows rows { get; }
        public TSkippedDuplicates skippedDuplicates { get; }
        public TWritten written { get; }
        public TRegistered registered { get; }
        /// <summary>
        /// existing and written are stored as independent arguments, and no relation between them
        /// is enforced here.
        /// </summary>
        public TMessage message { get; }
    }

    internal sealed class PlateVerification<TSuccess,TExisting,TWritten>
    {
        public PlateVerification(TSuccess success, TExisting existing, TWritten written)
        {
            this.success = success;
            this.existing = existing;
            this.written = written;
        }

        public TSuccess success { get; }
        public TExisting existing { get; }
        /// <summary>
        /// Being sealed, it cannot be subclassed. Adding a serialized member means adding a type
        /// parameter, a constructor argument, an assignment and a property together.
        /// </summary>
        public TWritten written { get; }
    }

    internal sealed class SyncBatch<TPlanId,TRows,TSkipped,TCameras,TMessage>
    {
        public SyncBatch(TPlanId planId, TRows rows, TSkipped skipped, TCameras cameras, TMessage message)
        {
            this.planId = planId;
            this.rows = rows;
            this.skipped = skipped;
            this.cameras = cameras;
            this.message = message;
        }

        public TPlanId planId { get; }
        public TRows rows { get; }
        public TSkipped skipped { get; }
        public TCameras cameras { get; }
        /// <summary>
        /// Same shape as SyncBatch without the message and with pending in place of skipped. The
        /// two are separate types, so a value of one cannot be passed where the other is expected.
        /// </summary>
        public TMessage message { get; }
    }

    internal sealed class ValidationBatch<TPlanId,TRows,TPending,TCameras>
    {
        public ValidationBatch(TPlanId planId, TRows rows, TPending pending, TCameras cameras)
        {
            this.planId = planId;
            this.rows = rows;
            this.pending = pending;
            this.cameras = cameras;
        }

        public TPlanId planId { get; }
        public TRows rows { get; }
        public TPending pending { get; }
        public TCameras cameras { get; }
    }
}
