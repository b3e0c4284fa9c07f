/*
 * A StateListPanel with fixed height limits that removes its first DismissibleNoticeView and hides
 * its menu button. It follows the host: each document switch points it at the host's current song.
 */
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed class SetListPanel : StateListPanel
{
    public SetListPanel()
    {
        this.AutomationGroup = true;
        this.AutomationId = "AddinOptionsPage";
        this.Height = 220;
        this.MinHeight = 20;
        this.MaxHeight = 400;

        // First throws if no DismissibleNoticeView is present among the subviews.
        this.AllSubViews(false).OfType<DismissibleNoticeView>().First().RemoveFromSuperview();
        HostController.GetInstance().AddDocumentSwitchedHandler(DocumentSwitched);

        MenuButton.Gone = true;
    }

    protected override string GetViewStateKey()
    {
        return "AddinOptionsPage";
    }

    void DocumentSwitched(SongProject song)
    {
        SetDocument(HostController.GetInstance().GetCurrentSong());
    }
}
