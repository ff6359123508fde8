/*
 * Declares two enums for JAFAR file reporting: the action done to a file, in in-progress and
 * completed pairs such as Saving and Saved, and the file's kind, ending with Unknown.
 */
namespace RAFA.Output
{
    public enum JAFARFileActions
    {
        Receiving,
        Received,
        Sending,
        Sent,
        Saving,
        Saved,
        Loading,
        Loaded,
        Opening,
        Opened,
        Closing,
        Closed,
        Creating,
        Created,
        Editing,
        Edited,
        Deleting,
        Deleted,
    }
    public enum JAFARFileTypes
    {
        RAFA,
        AFA,
        Rule,
        Vector,
        JAFAR,
        TIFF,
        Progress,
        RunStatus,
        HDZ,
        PXZ,
        Stage,
        Unknown
    }
}
