/*
 * Data types for a file patch job: the operation to apply to one file, its paths and expected
 * source MD5, and a finished operation with its backup.
 */
using Ionic.Zip;
using PatchUtil;

namespace PatchBotNS
{
  public enum EPatchOp
  {
    ePatchOp_Patch,
    ePatchOp_New,
    ePatchOp_Delete,
    ePatchOp_None
  }

  public struct PatchFilePair
  {
    public string OriginalFileName;
    public string PatchedFileName;
    public string PatchFileName;
    public string TemporaryFileName;
    public string RelativePath; // relative path in game dir
    public string ExpectedSourceMD5;
    public EPatchOp PatchOp;
  }

  struct CompletedPatchOp
  {
    public EPatchOp PatchOp;
    public string BackupFileName;
    public bool IsDir;
  }
}
