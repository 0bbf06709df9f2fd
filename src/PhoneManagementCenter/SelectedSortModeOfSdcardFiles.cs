/*
 * SD card file sort modes: each key (name, type, modify time, size) has an even Positive value
 * followed by an odd Negative value.
 */
namespace Elvidor.PhoneManagementCenter
{
    public enum SelectedSortModeOfSdcardFiles
    {
        FileNamePositive = 0,
        FileNameNegative = 1,
        FileTypePositive = 2,
        FileTypeNegative = 3,
        ModifyTimePositive = 4,
        ModifyTimeNegative = 5,
        FileSizePositive = 6,
        FileSizeNegative = 7,
    }
}
