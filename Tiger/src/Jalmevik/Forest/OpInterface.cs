/*
 * Declares seven handlers for UI events, each taking one untyped object that implementers must
 * cast.
 */
namespace Jalmevik.Forest
{
    public interface OpInterface
    {
        void CreateRightMenu(object objs);
        void DataWindowOnItemChanged(object objs);
        void QuickFindRow(object objs);
        void SetNextControl(object objs);
        void ue_Enter(object objs);
        void ue_HotKey(object objs);
        void ue_SetMenu(object objs);
    }
}
