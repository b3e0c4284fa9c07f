using System;

/// <summary>
/// Attribute that stores a label string returned by GetLabel.
/// </summary>
internal class LabelAttribute : Attribute {
	private string label;

	public LabelAttribute(string label) {
		this.label = label;
	}

	public string GetLabel() {
		return label;
	}
}
