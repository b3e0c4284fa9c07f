/*
 * Builds an element tree in memory and writes it out as text. Children are kept in one list that
 * mixes nested elements and raw strings in insertion order, and attributes sit in a dictionary.
 * WriteTo walks the tree recursively, escaping attribute values and any text passed through
 * AddText.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;

sealed class XmlElementWriter
{
	private string name;
	private XmlElementWriter parent;
	private List<object> children;

	/// <summary>
	/// Output follows dictionary enumeration order. A null value writes the key with no equals
	/// sign.
	/// </summary>
	public Dictionary<string, string> attributes = new Dictionary<string, string>();

	public XmlElementWriter(string name)
	{
		SetName(name);
	}

	public string GetName()
	{
		return name;
	}

	public void SetName(string name)
	{
		this.name = name;
	}

	public XmlElementWriter GetParent()
	{
		return parent;
	}

	public void SetParent(XmlElementWriter node)
	{
		parent = node;
	}

	public void WriteTo(TextWriter writer)
	{
		// Opening tag
		writer.Write("<");
		writer.Write(GetName());

		// Attributes
		foreach (var pair in attributes)
		{
			writer.Write(" ");
			writer.Write(pair.Key);
			if (pair.Value != null)
			{
				writer.Write("=\"");
				writer.Write(Escape(pair.Value));
				writer.Write("\"");
			}
		}

		writer.Write(">");

		// Content
		if (GetName() != "xml")
			writer.Write("\n");

		if (children != null)
		{
			// A newline is inserted only when an element follows text, not when text follows an
			// element. Children "a", b, "c" write a, a newline, the b element, then c directly.
			bool afterText = false;
			
			foreach (var item in children)
			{
				var childNode = item as XmlElementWriter;
				if (childNode != null)
				{
					if (afterText)
						writer.Write("\n");

					childNode.WriteTo(writer);

					afterText = false;
				}

				var text = item as string;
				if (text != null)
				{
					// Text is written as stored: Add(string) stores it unescaped, while AddText
					// escapes it first.
					writer.Write(text);
					afterText = true;
				}
			}
		}

		if (GetName() != "xml")
			writer.Write("\n");

		// Closing tag
		writer.Write("</");
		writer.Write(GetName());
		writer.Write(">");
	}

	public XmlElementWriter Add(XmlElementWriter node)
	{
		if (children == null)
			children = new List<object>();

		node.SetParent(this);
		children.Add(node);

		return this;
	}

	public XmlElementWriter Add(string content)
	{
		if (children == null)
			children = new List<object>();

		children.Add(content);

		return this;
	}

	public XmlElementWriter AddText(string content)
	{
		Add(Escape(content));
		return this;
	}
	
	public XmlElementWriter SetAttribute(string key, string value)
	{
		attributes[key] = value;
		return this;
	}

	public XmlElementWriter AppendValue(string comment)
	{
		// Each call appends with a space, so a label of Bass plus Left gives Bass Left.
		if (attributes.ContainsKey("label"))
			attributes["label"] = attributes["label"] + " " + comment;
		else
			attributes["label"] = comment;
		
		return this;
	}

	public XmlElementWriter FindChild(string name, string label, string type)
	{
		if (children == null)
			return null;

		// Strings are skipped, null filters match anything, and the first match in insertion order
		// wins.
		foreach (XmlElementWriter node in children.Where(x => x is XmlElementWriter))
		{
			if (name != null && node.GetName() != name)
				continue;
			// A candidate element that lacks the attribute being filtered on is skipped.
			if (label != null && (!node.attributes.ContainsKey("label") || node.attributes["label"] != label))
				continue;
			if (type != null && (!node.attributes.ContainsKey("type") || node.attributes["type"] != type))
				continue;

			return node;
		}

		return null;
	}

	public static string Escape(string content)
	{
		// The ampersand is replaced first, so the ampersands introduced by the later replacements
		// are not escaped again.
		return content.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;").Replace(">", "&gt;").Replace("\t", "&#x9;");
	}
}
