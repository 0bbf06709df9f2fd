/*
 * Kinds of change: reshow, partial delete or full delete, starting at 0.
 */
namespace Elvidor.PhoneManagementCenter
{
    public enum JsChangeFlag
    {
        Reshow = 0,
        PartDelete = 1,
        FullDelete = 2,
    }
}
