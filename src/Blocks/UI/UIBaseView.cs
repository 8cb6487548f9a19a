/*
 * A view type whose UpdateView simply runs OnOpen again.
 */
namespace Blocks.UI
{
    public class UIBaseView : UIBehavior
    {
        public bool pushStack;
        public void UpdateView()
        {
            OnOpen();
        }
    }
}
