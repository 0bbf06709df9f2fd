/*
 * Contract for finding the program's folders and the managed root directory, and for copying
 * application and ROM files into it.
 */
namespace Elvidor.Directory
{
    public interface IDirectoryService
    {
        string GetInstalledPath();

        string GetProgramAppDataPath();

        string GetManagedRootPath();

        bool ChangeManagedRootPath( string newPath );

        string GetManagedApplicationPath();

        string GetManagedRomPath();

        string GetManagedTempPath();

        string GetDefaultMycomputerIcon();

        string CopyApplicationFileToManagedDir(string source, string fileName);

        string CopyRomFileToManagedDir(string source, string fileName);

        /// <summary>
        /// Returns the opened stream, and passes the full path of the file it opened back through
        /// the out parameter.
        /// </summary>
        System.IO.FileStream OpenTempInManagedDir(string fileName, out string filePath);
    }
}
