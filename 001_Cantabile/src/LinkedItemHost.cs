/*
 * Keeps a host object and a HostTransport linked one-to-one in both directions. SetLink first
 * detaches the transport from its previous owner, then detaches this host from its old transport,
 * then links the two.
 */
using System;

public class LinkedItemHost : AttachableObject
{
	private HostTransport link;

	public LinkedItemHost(IntPtr handle) : base(handle)
	{
		SetLink(new HostTransport());
	}

	public HostTransport GetLink()
	{
		return link;
	}

	public void SetLink(HostTransport transport)
	{
		// Relinking the same pair returns early instead of unlinking and relinking it.
		if (transport != null && (object)transport.GetActiveSet() == (object)this)
			return;

		if (transport != null && transport.GetActiveSet() != null)
			transport.GetActiveSet().SetLink(null);

		if (link != null)
			link.SetActiveSet(null);

		link = transport;

		if (link != null)
			link.SetActiveSet(this);
	}
}
