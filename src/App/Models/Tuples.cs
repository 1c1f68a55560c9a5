/*
 * Twelve sealed generic classes each take a fixed set of values once, through the constructor, and
 * expose them through read-only properties. All of them follow one pattern. The constructor copies
 * its arguments into readonly fields. Equals compares those fields pairwise through
 * EqualityComparer<T>.Default. GetHashCode folds the same fields, in the same order, into a 32-bit
 * value. ToString interleaves the field values with results from Resources.Messages members. The
 * fields are never reassigned after construction, no instance shares state with another, and no
 * method depends on any call order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Models
{
    /// <summary>
    /// Groups four values in the order location, plate, camera, plates, and every member below uses
    /// that order. The four type parameters are independent of each other. Equality only holds
    /// between instances of the exact same closed type, because Equals casts to PlateRecord with
    /// these four type arguments.
    /// </summary>
    internal sealed class PlateRecord<TLocation,TPlate,TCamera,TPlates>
    {
        /// <summary>
        /// Hiding each backing field from the debugger's variable windows leaves only the matching
        /// public property visible, so inspected values are not shown twice. Every field in this
        /// file carries the same attribute for that reason.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TLocation _location;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TPlate _plate;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCamera _camera;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TPlates _plates;

        /// <summary>
        /// DebuggerHidden makes the debugger step over this constructor and the overrides below
        /// rather than into them. The constructor stores its arguments without any check. A null or
        /// default value is kept as given; it later adds nothing to ToString and contributes 0 to
        /// the hash.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public PlateRecord (TLocation location,TPlate plate,TCamera camera,TPlates plates)
        {
            _location  = location;
            _plate  = plate;
            _camera = camera;
            _plates = plates;
        }

        public TLocation location
        { get { return _location; } }
        public TPlate plate
        { get { return _plate; } }
        public TCamera camera
        { get { return _camera; } }
        public TPlates plates
        { get { return _plates; } }

        /// <summary>
        /// Appends each field after a Resources.Messages call and finishes with qK, the closing
        /// call shared by every ToString in this file. qh comes before plate and qf before camera
        /// both here and in CameraListEntry, so changing either member changes both renderings.
        /// Each generic field reaches StringBuilder.Append as object. A null field therefore
        /// appends nothing, and any other value is rendered by its own ToString. A collection that
        /// does not override ToString shows only its type name.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.su());
            sb.Append(_location);
            sb.Append(Resources.Messages.qh());
            sb.Append(_plate);
            sb.Append(Resources.Messages.qf());
            sb.Append(_camera);
            sb.Append(Resources.Messages.SW());
            sb.Append(_plates);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// The as cast to this exact closed generic type yields null, and so false, for null, for
        /// any other class, and for PlateRecord closed over different type arguments. Fields are
        /// then compared in constructor order, and &amp;&amp; stops at the first mismatch, so field
        /// order affects only cost, never the result. EqualityComparer&lt;T&gt;.Default compares a
        /// reference type that has no Equals override by reference. Two records holding separate
        /// but identically filled collections are therefore unequal.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as PlateRecord<TLocation,TPlate,TCamera,TPlates>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TLocation>.Default.Equals ( _location , _tuple.location )
                &&  EqualityComparer<TPlate>.Default.Equals ( _plate , _tuple.plate    )
                &&  EqualityComparer<TCamera>.Default.Equals ( _camera , _tuple.camera   )
                &&  EqualityComparer<TPlates>.Default.Equals ( _plates , _tuple.plates   )
                ;
        }

        /// <summary>
        /// Starts from a per-class seed, then for each field, in the order Equals checks them,
        /// multiplies the running total by -1521134295 and adds that field's hash. Equal instances
        /// always hash alike, because both methods use the same comparers on the same fields. The
        /// reverse does not hold: unequal instances can collide in 32 bits, so a matching hash
        /// still needs an Equals check.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            // unchecked lets each product wrap modulo 2^32 rather than throw OverflowException
            // when the project is built with overflow checking on.
            unchecked
            {
                var _hash = 1569647762;
                // Each step multiplies the whole previous total, so the result depends on
                // position. Moving one value from location to plate changes the hash even though
                // the same values are present.
                _hash = -1521134295 * _hash + EqualityComparer<TLocation>.Default.GetHashCode ( _location );
                _hash = -1521134295 * _hash + EqualityComparer<TPlate>.Default.GetHashCode ( _plate );
                _hash = -1521134295 * _hash + EqualityComparer<TCamera>.Default.GetHashCode ( _camera );
                _hash = -1521134295 * _hash + EqualityComparer<TPlates>.Default.GetHashCode ( _plates );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Holds the same matches and token pair as MatchToken, plus a parkingIdWarning value. The two
    /// are separate types, so the as cast in Equals makes a ParkingWarningMatch unequal to a
    /// MatchToken even when matches and token agree.
    /// </summary>
    internal sealed class ParkingWarningMatch<TMatches,TToken,TParkingIdWarning>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TMatches _matches;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TToken _token;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TParkingIdWarning _parkingIdWarning;

        [System.Diagnostics.DebuggerHidden]
        public ParkingWarningMatch (TMatches matches,TToken token,TParkingIdWarning parkingIdWarning)
        {
            _matches  = matches;
            _token  = token;
            _parkingIdWarning = parkingIdWarning;
        }

        public TMatches matches
        { get { return _matches; } }
        public TToken token
        { get { return _token; } }
        public TParkingIdWarning parkingIdWarning
        { get { return _parkingIdWarning; } }

        /// <summary>
        /// Shares the sV and sv calls before matches and token with MatchToken, so both types
        /// render those two fields identically. sW, before parkingIdWarning, appears in no other
        /// rendering in this file.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sV());
            sb.Append(_matches);
            sb.Append(Resources.Messages.sv());
            sb.Append(_token);
            sb.Append(Resources.Messages.sW());
            sb.Append(_parkingIdWarning);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// Follows the exact-type rule of PlateRecord.Equals. All three fields must match,
        /// including parkingIdWarning, so two matches on the same token with different warnings are
        /// distinct keys.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as ParkingWarningMatch<TMatches,TToken,TParkingIdWarning>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TMatches>.Default.Equals ( _matches , _tuple.matches            )
                &&  EqualityComparer<TToken>.Default.Equals ( _token , _tuple.token              )
                &&  EqualityComparer<TParkingIdWarning>.Default.Equals ( _parkingIdWarning , _tuple.parkingIdWarning   )
                ;
        }

        /// <summary>
        /// Same multiply-add fold as PlateRecord, over three fields from this class's own seed. A
        /// null in any field adds 0 at that step rather than throwing.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -1549710986;
                _hash = -1521134295 * _hash + EqualityComparer<TMatches>.Default.GetHashCode ( _matches );
                _hash = -1521134295 * _hash + EqualityComparer<TToken>.Default.GetHashCode ( _token );
                _hash = -1521134295 * _hash + EqualityComparer<TParkingIdWarning>.Default.GetHashCode ( _parkingIdWarning );
                return _hash;
            }
        }
    }

    /// <summary>
    /// The widest camera-side holder, with six values. cameraId and id are separate slots with
    /// independent types, and both take part in equality and hashing. Two entries with the same
    /// cameraId but a different id are therefore unequal.
    /// </summary>
    internal sealed class CameraListEntry<TCameraId,TCamera,TList,TId,TPlate,TLocation>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCameraId _cameraId;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCamera _camera;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TList _list;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TId _id;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TPlate _plate;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TLocation _location;

        /// <summary>
        /// Arguments run cameraId, camera, list, id, plate, location. Several type arguments may be
        /// closed over the same type, for example TCameraId and TId both as int. Swapped arguments
        /// then compile without error and produce a different, unequal entry.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public CameraListEntry (TCameraId cameraId,TCamera camera,TList list,TId id,TPlate plate,TLocation location)
        {
            _cameraId   = cameraId;
            _camera   = camera;
            _list  = list;
            _id    = id;
            _plate  = plate;
            _location = location;
        }

        public TCameraId cameraId
        { get { return _cameraId; } }
        public TCamera camera
        { get { return _camera; } }
        public TList list
        { get { return _list; } }
        public TId id
        { get { return _id; } }
        public TPlate plate
        { get { return _plate; } }
        public TLocation location
        { get { return _location; } }

        /// <summary>
        /// qG comes before location here and in PagedQueryResult, while qI and sl appear only in
        /// this rendering. If list is a collection without its own ToString, its elements do not
        /// appear in the text.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.qT());
            sb.Append(_cameraId);
            sb.Append(Resources.Messages.qf());
            sb.Append(_camera);
            sb.Append(Resources.Messages.qI());
            sb.Append(_list);
            sb.Append(Resources.Messages.sl());
            sb.Append(_id);
            sb.Append(Resources.Messages.qh());
            sb.Append(_plate);
            sb.Append(Resources.Messages.qG());
            sb.Append(_location);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// When TList is a collection type without its own Equals, list compares by reference.
        /// Entries rebuilt from the same data with fresh list instances are then unequal and will
        /// usually hash differently.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as CameraListEntry<TCameraId,TCamera,TList,TId,TPlate,TLocation>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TCameraId>.Default.Equals ( _cameraId   , _tuple.cameraId  )
                &&  EqualityComparer<TCamera>.Default.Equals ( _camera   , _tuple.camera    )
                &&  EqualityComparer<TList>.Default.Equals ( _list   , _tuple.list      )
                &&  EqualityComparer<TId>.Default.Equals ( _id   , _tuple.id        )
                &&  EqualityComparer<TPlate>.Default.Equals ( _plate   , _tuple.plate     )
                &&  EqualityComparer<TLocation>.Default.Equals ( _location   , _tuple.location  )
                ;
        }

        /// <summary>
        /// Folds all six fields in constructor order. A list field compared by reference
        /// contributes its reference-based hash here as well, so equality and hashing stay
        /// consistent.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -2126503916;
                _hash = -1521134295 * _hash + EqualityComparer<TCameraId>.Default.GetHashCode ( _cameraId   );
                _hash = -1521134295 * _hash + EqualityComparer<TCamera>.Default.GetHashCode ( _camera   );
                _hash = -1521134295 * _hash + EqualityComparer<TList>.Default.GetHashCode ( _list   );
                _hash = -1521134295 * _hash + EqualityComparer<TId>.Default.GetHashCode ( _id   );
                _hash = -1521134295 * _hash + EqualityComparer<TPlate>.Default.GetHashCode ( _plate   );
                _hash = -1521134295 * _hash + EqualityComparer<TLocation>.Default.GetHashCode ( _location   );
                return _hash;
            }
        }
    }

    /// <summary>
    /// The two-field form of ParkingWarningMatch, without parkingIdWarning. It uses the same field
    /// names, accessors and opening calls, but Equals still accepts only MatchToken with identical
    /// type arguments.
    /// </summary>
    internal sealed class MatchToken<TMatches,TToken>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TMatches _matches;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TToken _token;

        [System.Diagnostics.DebuggerHidden]
        public MatchToken (TMatches matches,TToken token)
        {
            _matches  = matches;
            _token  = token;
        }

        public TMatches matches
        { get { return _matches; } }
        public TToken token
        { get { return _token; } }

        /// <summary>
        /// Produces the same text as ParkingWarningMatch up to the token value, then closes
        /// directly with qK.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sV());
            sb.Append(_matches);
            sb.Append(Resources.Messages.sv());
            sb.Append(_token);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// Both matches and token must be equal. If TMatches is a collection type without an Equals
        /// override, two tokens with separately built but identical match lists compare unequal.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as MatchToken<TMatches,TToken>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TMatches>.Default.Equals ( _matches , _tuple.matches )
                &&  EqualityComparer<TToken>.Default.Equals ( _token , _tuple.token   )
                ;
        }

        /// <summary>
        /// Two-step fold. With M as the multiplier and s as the seed, the result is M·(M·s +
        /// hash(matches)) + hash(token), wrapped to 32 bits.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -77393297;
                _hash = -1521134295 * _hash + EqualityComparer<TMatches>.Default.GetHashCode ( _matches );
                _hash = -1521134295 * _hash + EqualityComparer<TToken>.Default.GetHashCode ( _token );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Carries ok, cleanupComplete, backupFile and message. BackupCleanupResult has the first three
    /// in the same order, and its ToString uses the same qr, sw and sX calls. The two render
    /// identically up to the point where this class appends rg and the message.
    /// </summary>
    internal sealed class CleanupResult<TOk,TCleanupComplete,TBackupFile,TMessage>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TOk _ok;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCleanupComplete _cleanupComplete;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TBackupFile _backupFile;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TMessage _message;

        /// <summary>
        /// No relation between the four values is enforced. Any combination is accepted and stored
        /// exactly as passed.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public CleanupResult (TOk ok,TCleanupComplete cleanupComplete,TBackupFile backupFile,TMessage message)
        {
            _ok             = ok;
            _cleanupComplete             = cleanupComplete;
            _backupFile         = backupFile;
            _message    = message;
        }

        public TOk ok
        { get { return _ok; } }
        public TCleanupComplete cleanupComplete
        { get { return _cleanupComplete; } }
        public TBackupFile backupFile
        { get { return _backupFile; } }
        public TMessage message
        { get { return _message; } }

        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.qr());
            sb.Append(_ok);
            sb.Append(Resources.Messages.sw());
            sb.Append(_cleanupComplete);
            sb.Append(Resources.Messages.sX());
            sb.Append(_backupFile);
            sb.Append(Resources.Messages.rg());
            sb.Append(_message);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// message takes part in equality, so two results that differ only in message are unequal.
        /// When TMessage is string, EqualityComparer&lt;string&gt;.Default compares ordinally and
        /// case-sensitively, so a change in letter case alone breaks equality.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as CleanupResult<TOk,TCleanupComplete,TBackupFile,TMessage>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TOk>.Default.Equals ( _ok             , _tuple.ok                )
                &&  EqualityComparer<TCleanupComplete>.Default.Equals ( _cleanupComplete             , _tuple.cleanupComplete   )
                &&  EqualityComparer<TBackupFile>.Default.Equals ( _backupFile         , _tuple.backupFile        )
                &&  EqualityComparer<TMessage>.Default.Equals ( _message    , _tuple.message           )
                ;
        }

        /// <summary>
        /// Because message is folded last, two results with the same first three fields and
        /// different message strings usually hash differently, which keeps them apart in hashed
        /// collections.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -1878758850;
                _hash = -1521134295 * _hash + EqualityComparer<TOk>.Default.GetHashCode ( _ok             );
                _hash = -1521134295 * _hash + EqualityComparer<TCleanupComplete>.Default.GetHashCode ( _cleanupComplete             );
                _hash = -1521134295 * _hash + EqualityComparer<TBackupFile>.Default.GetHashCode ( _backupFile         );
                _hash = -1521134295 * _hash + EqualityComparer<TMessage>.Default.GetHashCode ( _message    );
                return _hash;
            }
        }
    }

    /// <summary>
    /// The three-field form of CleanupResult, without message. As a separate type, it never equals
    /// a CleanupResult even when ok, cleanupComplete and backupFile all match.
    /// </summary>
    internal sealed class BackupCleanupResult<TOk,TCleanupComplete,TBackupFile>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TOk _ok;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCleanupComplete _cleanupComplete;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TBackupFile _backupFile;

        [System.Diagnostics.DebuggerHidden]
        public BackupCleanupResult (TOk ok,TCleanupComplete cleanupComplete,TBackupFile backupFile)
        {
            _ok              = ok;
            _cleanupComplete              = cleanupComplete;
            _backupFile          = backupFile;
        }

        public TOk ok
        { get { return _ok; } }
        public TCleanupComplete cleanupComplete
        { get { return _cleanupComplete; } }
        public TBackupFile backupFile
        { get { return _backupFile; } }

        /// <summary>
        /// Closes with qK directly after backupFile, at the point where CleanupResult instead adds
        /// rg and the message.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.qr());
            sb.Append(_ok);
            sb.Append(Resources.Messages.sw());
            sb.Append(_cleanupComplete);
            sb.Append(Resources.Messages.sX());
            sb.Append(_backupFile);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// The exact-type as cast rejects a CleanupResult passed in here, so the two result kinds
        /// cannot be mixed as keys by accident.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as BackupCleanupResult<TOk,TCleanupComplete,TBackupFile>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TOk>.Default.Equals ( _ok              , _tuple.ok                 )
                &&  EqualityComparer<TCleanupComplete>.Default.Equals ( _cleanupComplete              , _tuple.cleanupComplete    )
                &&  EqualityComparer<TBackupFile>.Default.Equals ( _backupFile          , _tuple.backupFile         )
                ;
        }

        /// <summary>
        /// Same fold over three fields, from a seed that differs from CleanupResult's. The first
        /// three steps of the two classes therefore already give different running totals.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = 691369608;
                _hash = -1521134295 * _hash + EqualityComparer<TOk>.Default.GetHashCode ( _ok              );
                _hash = -1521134295 * _hash + EqualityComparer<TCleanupComplete>.Default.GetHashCode ( _cleanupComplete              );
                _hash = -1521134295 * _hash + EqualityComparer<TBackupFile>.Default.GetHashCode ( _backupFile          );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Describes one page with seven values: records, offset, hasMore, cameraName, location, source
    /// and timeBasis. hasMore is stored as given and is not derived from records or offset. Keeping
    /// those three consistent rests with the code that constructs the page.
    /// </summary>
    internal sealed class PagedQueryResult<TRecords,TOffset,THasMore,TCameraName,TLocation,TSource,TTimeBasis>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TRecords _records;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TOffset _offset;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly THasMore _hasMore;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCameraName _cameraName;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TLocation _location;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TSource _source;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TTimeBasis _timeBasis;

        /// <summary>
        /// Seven arguments in one order. Several of them may share a type, such as string for
        /// cameraName, location and source, so swapped arguments compile and silently produce a
        /// different page.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public PagedQueryResult (TRecords records,TOffset offset,THasMore hasMore,TCameraName cameraName,TLocation location,TSource source,TTimeBasis timeBasis)
        {
            _records   = records;
            _offset   = offset;
            _hasMore   = hasMore;
            _cameraName   = cameraName;
            _location   = location;
            _source   = source;
            _timeBasis   = timeBasis;
        }

        public TRecords records
        { get { return _records; } }
        public TOffset offset
        { get { return _offset; } }
        public THasMore hasMore
        { get { return _hasMore; } }
        public TCameraName cameraName
        { get { return _cameraName; } }
        public TLocation location
        { get { return _location; } }
        public TSource source
        { get { return _source; } }
        public TTimeBasis timeBasis
        { get { return _timeBasis; } }

        /// <summary>
        /// SH opens the text, and qo, qP, qt, Rl and qp come before offset, hasMore, cameraName,
        /// source and timeBasis respectively. Only qG is shared with another class. If records is a
        /// collection, its elements do not appear unless that type overrides ToString.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.SH());
            sb.Append(_records);
            sb.Append(Resources.Messages.qo());
            sb.Append(_offset);
            sb.Append(Resources.Messages.qP());
            sb.Append(_hasMore);
            sb.Append(Resources.Messages.qt());
            sb.Append(_cameraName);
            sb.Append(Resources.Messages.qG());
            sb.Append(_location);
            sb.Append(Resources.Messages.Rl());
            sb.Append(_source);
            sb.Append(Resources.Messages.qp());
            sb.Append(_timeBasis);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// All seven fields must match. records is compared first, so when its type compares
        /// element by element, that comparison runs before the cheaper offset check. Any later
        /// mismatch is found only after it.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as PagedQueryResult<TRecords,TOffset,THasMore,TCameraName,TLocation,TSource,TTimeBasis>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TRecords>.Default.Equals ( _records   , _tuple.records   )
                &&  EqualityComparer<TOffset>.Default.Equals ( _offset   , _tuple.offset    )
                &&  EqualityComparer<THasMore>.Default.Equals ( _hasMore   , _tuple.hasMore   )
                &&  EqualityComparer<TCameraName>.Default.Equals ( _cameraName   , _tuple.cameraName )
                &&  EqualityComparer<TLocation>.Default.Equals ( _location   , _tuple.location  )
                &&  EqualityComparer<TSource>.Default.Equals ( _source   , _tuple.source    )
                &&  EqualityComparer<TTimeBasis>.Default.Equals ( _timeBasis   , _tuple.timeBasis )
                ;
        }

        /// <summary>
        /// offset is folded second, so two pages of one query that differ only in offset usually
        /// hash differently. That holds as long as their offset hash codes differ.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = 1056960930;
                _hash = -1521134295 * _hash + EqualityComparer<TRecords>.Default.GetHashCode ( _records   );
                _hash = -1521134295 * _hash + EqualityComparer<TOffset>.Default.GetHashCode ( _offset   );
                _hash = -1521134295 * _hash + EqualityComparer<THasMore>.Default.GetHashCode ( _hasMore   );
                _hash = -1521134295 * _hash + EqualityComparer<TCameraName>.Default.GetHashCode ( _cameraName   );
                _hash = -1521134295 * _hash + EqualityComparer<TLocation>.Default.GetHashCode ( _location   );
                _hash = -1521134295 * _hash + EqualityComparer<TSource>.Default.GetHashCode ( _source   );
                _hash = -1521134295 * _hash + EqualityComparer<TTimeBasis>.Default.GetHashCode ( _timeBasis   );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Wraps a single condition value in its own type. Equals accepts only
    /// FilterCondition&lt;TCondition&gt;, so it never equals a bare condition or any other
    /// single-value holder here. It has no access modifier, which for a class directly in a
    /// namespace also means internal.
    /// </summary>
    sealed class FilterCondition<TCondition>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCondition _condition;

        [System.Diagnostics.DebuggerHidden]
        public FilterCondition (TCondition condition)
        {
            _condition = condition;
        }

        public TCondition condition
        { get { return _condition; } }

        /// <summary>
        /// sx opens the text. A null condition renders as the sx and qK results alone.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sx());
            sb.Append(_condition);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// Equality rests entirely on condition. Two holders whose conditions are both null are
        /// equal, because the default comparer treats two nulls as equal.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as FilterCondition<TCondition>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TCondition>.Default.Equals ( _condition , _tuple.condition )
                ;
        }

        /// <summary>
        /// With a null condition the comparer returns 0. The hash is then the seed times
        /// -1521134295, wrapped to 32 bits, and is identical for every FilterCondition holding
        /// null.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -856528488;
                _hash = -1521134295 * _hash + EqualityComparer<TCondition>.Default.GetHashCode ( _condition );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Pairs an offset with a count. Nothing checks that either is non-negative or that they fit
    /// any range, so PageWindow(-5, 0) is stored as given.
    /// </summary>
    sealed class PageWindow<TOffset,TCount>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TOffset _offset;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TCount _count;

        [System.Diagnostics.DebuggerHidden]
        public PageWindow (TOffset offset,TCount count)
        {
            _offset    = offset;
            _count  = count;
        }

        public TOffset offset
        { get { return _offset; } }
        public TCount count
        { get { return _count; } }

        /// <summary>
        /// sY opens the text and qx separates offset from count. Neither member is used by any
        /// other class.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sY());
            sb.Append(_offset);
            sb.Append(Resources.Messages.qx());
            sb.Append(_count);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// Both values must match. For int fields this is plain numeric equality, so PageWindow(0,
        /// 20) equals another PageWindow(0, 20) built separately.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as PageWindow<TOffset,TCount>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TOffset>.Default.Equals ( _offset    , _tuple.offset  )
                &&  EqualityComparer<TCount>.Default.Equals ( _count  , _tuple.count  )
                ;
        }

        /// <summary>
        /// With int fields, whose hash code is the value itself, multiplier M and seed s,
        /// PageWindow(1, 2) hashes to M·(M·s + 1) + 2 and PageWindow(2, 1) to M·(M·s + 2) + 1. The
        /// difference is M − 1, which is nonzero modulo 2^32, so the swapped windows hash apart,
        /// consistent with their being unequal.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = 1498984302;
                _hash = -1521134295 * _hash + EqualityComparer<TOffset>.Default.GetHashCode ( _offset    );
                _hash = -1521134295 * _hash + EqualityComparer<TCount>.Default.GetHashCode ( _count  );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Single-value holder around an updatePreferences value. sy opens its rendering, and equality
    /// and hashing depend on that one value alone.
    /// </summary>
    sealed class UpdatePreferencesRequest<TUpdatePreferences>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TUpdatePreferences _updatePreferences;

        /// <summary>
        /// Only the reference or value passed in is fixed. If TUpdatePreferences is a mutable class
        /// whose Equals and GetHashCode read its contents, changing those contents after this
        /// holder is stored as a dictionary key leaves it under a stale hash.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public UpdatePreferencesRequest (TUpdatePreferences updatePreferences)
        {
            _updatePreferences = updatePreferences;
        }

        public TUpdatePreferences updatePreferences
        { get { return _updatePreferences; } }

        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sy());
            sb.Append(_updatePreferences);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            // A null argument fails the as cast and returns false. Only another
            // UpdatePreferencesRequest of the same closed type can be equal.
            var _tuple = value as UpdatePreferencesRequest<TUpdatePreferences>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TUpdatePreferences>.Default.Equals ( _updatePreferences , _tuple.updatePreferences )
                ;
        }

        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = 1002982740;
                _hash = -1521134295 * _hash + EqualityComparer<TUpdatePreferences>.Default.GetHashCode ( _updatePreferences );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Single-value holder around locationParameters. RM opens its rendering. Equality follows the
    /// wrapped value's own Equals, or reference identity when its type has none.
    /// </summary>
    sealed class LocationParametersHolder<TLocationParameters>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TLocationParameters _locationParameters;

        [System.Diagnostics.DebuggerHidden]
        public LocationParametersHolder (TLocationParameters locationParameters)
        {
            _locationParameters = locationParameters;
        }

        public TLocationParameters locationParameters
        { get { return _locationParameters; } }

        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.RM());
            sb.Append(_locationParameters);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            // Same exact-type rule as the other holders. A LocationParametersHolder and a
            // ValidityDefaults wrapping the same object are still unequal.
            var _tuple = value as LocationParametersHolder<TLocationParameters>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TLocationParameters>.Default.Equals ( _locationParameters , _tuple.locationParameters )
                ;
        }

        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                // One fold step over the single field. The seed differs per class, so holders of
                // different classes wrapping the same value usually hash differently too.
                var _hash = 2110858209;
                _hash = -1521134295 * _hash + EqualityComparer<TLocationParameters>.Default.GetHashCode ( _locationParameters );
                return _hash;
            }
        }
    }

    /// <summary>
    /// Single-value holder around validityDefaults. sZ opens its rendering, and equality and
    /// hashing come entirely from the wrapped value.
    /// </summary>
    sealed class ValidityDefaults<TValidityDefaults>
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly TValidityDefaults _validityDefaults;

        [System.Diagnostics.DebuggerHidden]
        public ValidityDefaults (TValidityDefaults validityDefaults)
        {
            _validityDefaults = validityDefaults;
        }

        public TValidityDefaults validityDefaults
        { get { return _validityDefaults; } }

        [System.Diagnostics.DebuggerHidden]
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Resources.Messages.sZ());
            sb.Append(_validityDefaults);
            sb.Append(Resources.Messages.qK());
            return sb.ToString();
        }

        /// <summary>
        /// Two instances wrapping equal values are interchangeable as keys. This holds only while
        /// that value's own Equals and GetHashCode stay consistent with each other.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public override bool Equals (object value)
        {
            var _tuple = value as ValidityDefaults<TValidityDefaults>;
            return  ( _tuple == null ) ? false
                :   EqualityComparer<TValidityDefaults>.Default.Equals ( _validityDefaults , _tuple.validityDefaults )
                ;
        }

        [System.Diagnostics.DebuggerHidden]
        public override int GetHashCode()
        {
            unchecked
            {
                var _hash = -418475316;
                _hash = -1521134295 * _hash + EqualityComparer<TValidityDefaults>.Default.GetHashCode ( _validityDefaults );
                return _hash;
            }
        }
    }
}
