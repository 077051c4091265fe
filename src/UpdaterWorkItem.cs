/*
 * Pairs one IxtelinUpdate with the action to take on it and the result of that action, under fixed
 * data-contract names. IsNewer turns both version strings into four integers through versionToInt,
 * then applies a comparison rule chosen by the update's InstallationFlag. InstallCompleted reduces
 * UpdateResult to a simple done or not-done flag.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Explicit Name values and an empty namespace fix the serialised element names, so renaming
    /// the C# properties does not change the stored format.
    /// </summary>
    [DataContract(Name = "UpdaterWorkItem", Namespace = "")]
    public class UpdaterWorkItem : IxtelinStorable
    {
        [DataMember(Name = "UpdateItem")]
        public IxtelinUpdate UpdateItem { get; set; }

        [DataMember(Name = "UpdateAction")]
        public UpdaterWorkAction UpdateAction { get; set; }

        [DataMember(Name = "UpdateResult")]
        public UpdaterWorkResult UpdateResult { get; set; }

        /// <summary>
        /// Makes a new IxtelinUpdate from the source item, although that copy still shares its
        /// VID/PID list. Throws if _wi.UpdateItem is null.
        /// </summary>
        public UpdaterWorkItem(UpdaterWorkItem _wi)
        {
            this.UpdateAction = _wi.UpdateAction;
            this.UpdateResult = _wi.UpdateResult;
            this.UpdateItem = new IxtelinUpdate(_wi.UpdateItem);
        }

        /// <summary>
        /// Leaves UpdateItem null, so IsNewer throws NullReferenceException until an update item is
        /// assigned.
        /// </summary>
        public UpdaterWorkItem()
        {
            this.UpdateItem = null;
            this.UpdateAction = UpdaterWorkAction.None;
            this.UpdateResult = UpdaterWorkResult.Unknown;
        }

        public UpdaterWorkItem(IxtelinUpdate updateItem, UpdaterWorkAction action)
        {
            this.UpdateItem = updateItem;
            this.UpdateAction = action;
            this.UpdateResult = UpdaterWorkResult.Unknown;
        }

        /// <summary>
        /// Returns true only when all four parts parse as integers. On failure, every output part
        /// stays 255 and any exception is written to the console.
        /// </summary>
        private bool versionToInt(string version, out int major, out int minor, out int build, out int revision)
        {
            bool bConverted = false;
            major = minor = build = revision = 0xFF;
            
            try
            {
                string v = String.Format("{0}.0.0.0", version);
                string[] versions = v.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                int _major = 0, _minor = 0, _build = 0, _revision = 0;

                // The && chain stops at the first part that is not an integer, so 1.x fails on the
                // minor part and no outputs are changed.
                bConverted = Int32.TryParse(versions[0], out _major) &&
                             Int32.TryParse(versions[1], out _minor) &&
                             Int32.TryParse(versions[2], out _build) &&
                             Int32.TryParse(versions[3], out _revision);
                
                if( bConverted )
                {
                    major    = _major;
                    minor    = _minor;
                    build    = _build;
                    revision = _revision;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("{0}: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());
                bConverted = false;
            }

            return bConverted;
        }

        /// <summary>
        /// Skipped counts as completed alongside Succeeded; every other result, including Unknown,
        /// counts as not completed.
        /// </summary>
        public bool InstallCompleted
        {
            get
            {
                bool completed = false;

                if ((this.UpdateResult == UpdaterWorkResult.Succeeded) ||
                    (this.UpdateResult == UpdaterWorkResult.Skipped))
                    completed = true;

                return completed;
            }
        }

        /// <summary>
        /// Returns false whenever either version fails to parse.
        /// </summary>
        public bool IsNewer(string otherItemVersion)
        {
            bool isNewer = false;
            int major, minor, build, revision;
            int _major, _minor, _build, _revision;
            
            if (versionToInt(this.UpdateItem.Version, out major, out minor, out build, out revision) && versionToInt(otherItemVersion, out _major, out _minor, out _build, out _revision))
            {
                // With Normal, any difference counts as newer in either direction: a local 1.0
                // against 2.0 returns true, and only identical versions return false.
                if (this.UpdateItem.InstallationFlag == InstallationFlagType.Normal)
                {
                    if ((major == _major) && (minor == _minor) && (build == _build) && (revision == _revision))
                        isNewer = false;
                    else
                        isNewer = true;
                }
                else if (((major > _major) ||
                          ((major == _major) && (minor > _minor)) ||
                          ((major == _major) && (minor == _minor) && (build > _build)) ||
                          ((major == _major) && (minor == _minor) && (build == _build) && (revision > _revision))))
                    isNewer = true;
                else
                    isNewer = false;
            }
            
            return isNewer;
        }

        /// <summary>
        /// Throws NullReferenceException if otherItem or its UpdateItem is null.
        /// </summary>
        public bool IsNewer(UpdaterWorkItem otherItem)
        {
            return IsNewer(otherItem.UpdateItem.Version);
        }

        private static readonly Ixtelin.Emily.Common.ILogger _logger = new Ixtelin.Emily.Common.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
