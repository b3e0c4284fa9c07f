/// <summary>
/// Holds six text settings for a banner: an icon, an icon color, a title, a subtitle, and a
/// call-to-action text and link. Each is a plain field behind a property tagged with a Configurable
/// key, and the setters do no checks, so null or empty values are stored as given. AreEqual
/// compares two instances field by field.
/// </summary>
public sealed class BannerInfo
{
    string _icon;
    string _iconColor;
    string _title;
    string _subTitle;
    string _ctaText;
    string _ctaLink;

    public BannerInfo()
    {
    }

    [Configurable("icon")]
    public string Icon
    {
        get
        {
            return _icon;
        }
        set
        {
            _icon = value;
        }
    }

    [Configurable("iconColor")]
    public string IconColor
    {
        get
        {
            return _iconColor;
        }
        set
        {
            _iconColor = value;
        }
    }

    [Configurable("title")]
    public string Title
    {
        get
        {
            return _title;
        }
        set
        {
            _title = value;
        }
    }

    [Configurable("subTitle")]
    public string SubTitle
    {
        get
        {
            return _subTitle;
        }
        set
        {
            _subTitle = value;
        }
    }

    [Configurable("ctaText")]
    public string ctaText
    {
        get
        {
            return _ctaText;
        }
        set
        {
            _ctaText = value;
        }
    }

    [Configurable("ctaLink")]
    public string ctaLink
    {
        get
        {
            return _ctaLink;
        }
        set
        {
            _ctaLink = value;
        }
    }

    /// <summary>
    /// Two nulls count as equal and one null as unequal. Otherwise the six properties are compared
    /// with string ==, which is ordinal and case-sensitive, and the first difference returns false.
    /// Example: titles "Sale" and "sale" give false.
    /// </summary>
    public static bool AreEqual(BannerInfo a, BannerInfo b)
    {
        if (a == null && b == null)
            return true;
        if (a == null || b == null)
            return false;
        if (a.Icon != b.Icon)
            return false;
        if (a.IconColor != b.IconColor)
            return false;
        if (a.Title != b.Title)
            return false;
        if (a.SubTitle != b.SubTitle)
            return false;
        if (a.ctaText != b.ctaText)
            return false;
        if (a.ctaLink != b.ctaLink)
            return false;
        return true;
    }
}
