/*
 * Serializable data contract, named VidPid, that holds a pair of unsigned integers, VID and PID.
 */
using System.Runtime.Serialization;
using sxs = System.Xml.Serialization;
using rz = Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
  [DataContract(Name = "VidPid", Namespace = "")]
  public class RzVidPid
  {
    #region CTOR
    [DataMember]
    public uint VID { get; set; }

    [DataMember]
    public uint PID { get; set; }

    public RzVidPid(uint vid, uint pid)
    {
      VID = vid;
      PID = pid;
    }

    /// <summary>
    /// Parses both strings with uint.Parse, so null, non-numeric or out-of-range text throws.
    /// </summary>
    public RzVidPid(string vid, string pid)
    {
      VID = uint.Parse(vid);
      PID = uint.Parse(pid);
    }
    #endregion
  }
}
