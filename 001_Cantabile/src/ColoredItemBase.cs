/*
 * Base class for set-list entries that hold a color and a reference to their owning set list. When
 * written to JSON, each entry gets an "@type" key set to "button" for SongEntry and "colour" for
 * anything else. The factory registered by RegisterJsonReader reverses this mapping when the file
 * is read.
 */
using PetaJson;
using System.IO;
using System.Text;

public class ColoredItemBase : IJsonWriting
{
	SetListModel _owner;

	[Configurable("color")]
	Cantabile.BasicColor _color;

	public SetListModel GetOwner()
	{
		return _owner;
	}

	internal void SetOwner(SetListModel owner)
	{
		_owner = owner;
	}

	public Cantabile.BasicColor GetColor()
	{
		return _color;
	}

	public void SetColor(Cantabile.BasicColor color)
	{
		_color = color;
	}

	/// <summary>
	/// These hooks are empty here so that subclasses override only the ones they need.
	/// </summary>
	internal virtual void ApplyConfig(IChainListener listener)
	{
	}

	internal virtual void OnCreated()
	{
	}

	internal virtual void OnLoaded()
	{
	}

	internal virtual void OnReset()
	{
	}

	void IJsonWriting.OnJsonWriting(IJsonWriter w)
	{
		w.WriteKey("@type");
		w.WriteStringLiteral((this is SongEntry) ? "button" : "colour");
	}

	public static void RegisterJsonReader()
	{
		Serializer.RegisterTypeFactory(typeof(ColoredItemBase), (r, t) =>
		{
			// Two other keys create a SongEntry at once, without reading a type literal.
			if (t == StringTable2.GetString(-1952180627) || t == StringTable2.GetString(-1952180638))
			{
				return new SongEntry();
			}
			// Returning null for other keys leaves the type to be chosen elsewhere.
			if (t != "@type")
			{
				return null;
			}
			return r.ReadLiteral(o =>
			{
				var kind = (string)o;
				if (kind == "button")
					return new SongEntry();
				if (kind == "colour")
					return new TitledSetting();
				// Any other type string stops the load with InvalidDataException.
				throw new InvalidDataException(string.Format(StringTable2.GetString(-1952118562), o));
			});
		});
	}
}
