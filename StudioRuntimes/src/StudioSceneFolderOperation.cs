/*
 * Names the two operations applied to a scene folder.
 */
namespace StudioRuntimes
{
    public enum StudioSceneFolderOperation
    {
        MOVE,
        DELETE
    }
}
