/*
 * Widget base with empty OnCreate, OnOpen and OnClose hooks for subclasses to override.
 */
namespace Blocks.UI
{
    public class UIBaseWidget : UIBehavior
    {
        internal virtual void OnCreate()
        {
        }

        internal virtual void OnOpen()
        {
        }

        internal virtual void OnClose()
        {
        }
    }
}
