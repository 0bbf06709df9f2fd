/*
 * Garbage file categories; GarbageFile_Unknow is zero and so is the default value.
 */
namespace Elvidor.Business.Model
{
    public enum GarbageFileType
    {
        GarbageFile_Unknow,        
        GarbageFile_Apk,        
        GarbageFile_Rom,        
        GarbageFile_Big
    }
}
