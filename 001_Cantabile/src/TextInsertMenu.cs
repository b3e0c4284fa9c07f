/*
 * A menu whose clicked entries insert text into a text control fetched from a provider delegate.
 * The text replaces the control's current selection, and focus then returns to that control.
 * Subclasses change what is inserted by overriding GetInsertText.
 */
using System;
using GuiKit;
using GuiKit.Forms;

public class TextInsertMenu : Menu
{
    protected Func<TextBase> textProvider;

    public TextInsertMenu(Func<TextBase> textProvider) : base((string)null)
    {
        this.textProvider = textProvider;
    }

    public override void OnContainedItemClicked(MenuItem item)
    {
        if (textProvider != null)
        {
            var entry = item as MenuEntry;
            if (entry != null)
            {
                // GetTextTarget calls the provider every time, so it runs once here for the
                // replacement and again for the focus.
                GetTextTarget().ReplaceSelection(GetInsertText(entry));
                GetTextTarget().TakeFocus();
            }
        }

        base.OnContainedItemClicked(item);
    }

    protected virtual string GetInsertText(MenuEntry entry)
    {
        // Keeps the text before the first tab. For a title "abc\tdef" the inserted text is "abc",
        // and a title with no tab is inserted whole.
        return entry.Title.Split(new[] { '\t' })[0];
    }

    public TextBase GetTextTarget()
    {
        return textProvider();
    }

    protected sealed class MenuEntry : MenuItem
    {
        public MenuEntry(string title, bool verbatim) : base(title, (string)null)
        {
        }

        public MenuEntry(string text) : base(string.Format(StringTable2.cca(-1951928341), text), (string)null)
        {
        }

        public MenuEntry(string text, string description) : base(string.Format(StringTable2.cca(-1951928418), text, description), (string)null)
        {
        }

        public MenuEntry(string text, string description, bool alternate) : base(string.Format(StringTable2.cca(-1951928439), text, description), (string)null)
        {
        }
    }
}
