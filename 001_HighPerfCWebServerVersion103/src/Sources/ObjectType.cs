/*
 * Kind of object a source lookup found: NotFound, File, or Folder.
 */
namespace NorvaVio.Server.Sources
{
    public enum ObjectType
    {
        NotFound,
        File,
        Folder,
    }
}
