namespace Blocks.UI
{
    /// <summary>
    /// The hooks UIManager runs on a view: OnCreate once after it is made, OnOpen on each open,
    /// OnClose on each close, OnDestroy when it goes away.
    /// </summary>
    public interface IUIBehaviour
    {
        void OnCreate();
        void OnOpen();
        void OnClose();
        void OnDestroy();
    }
}
