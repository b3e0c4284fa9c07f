/// <summary>
/// Renames a routable object as an undoable step on a rack document, carrying the new name into
/// each place that stores it. Apply sets the name and rewrites matching connection endpoints across
/// the document. It also updates the owner name on the object's own routes and renames its MIDI
/// binding when it has one. In a song project it also swaps the metronome's master transport id.
/// Revert undoes these steps using what Apply recorded, so Apply must run before Revert.
/// </summary>
internal sealed class ScopeTransition : ReversibleAction<RackDocument> {
    private RoutableObject target;
    private string newName;
    private string oldName;
    private System.Collections.Generic.List<Connection> renamedConnections;
    private object bindingRenameState;
    public ScopeTransition(RoutableObject target, string newName) {
        this.target = target;
        // The old name is captured here, not in Apply, so Revert restores the name the target had
        // at construction.
        oldName = target.ReadName();
        this.newName = newName;
    }
    /// <summary>
    /// Returns null when the target is neither binding kind, which makes Apply skip the MIDI
    /// rename.
    /// </summary>
    private string GetBindingName() {
        IBindingSource bindingSource = target as IBindingSource;
        if (bindingSource != null) {
            return bindingSource.GetStoredName();
        }
        BindingSource source = (object)target as BindingSource;
        if (source != null) {
            return source.GetResolvedFrom().GetStoredName();
        }
        return null;
    }
    public override void Apply(RackDocument document) {
        // The binding name and the qualified name are both read before SetName, because both
        // change with the name.
        string oldBindingName = GetBindingName();
        string oldQualifiedName = null;
        IViewModel viewModel = target as IViewModel;
        if (viewModel != null) {
            oldQualifiedName = viewModel.GetQualifiedName();
        }
        target.SetName(newName);
        // Only connections whose endpoint actually changed are kept, so Revert renames exactly
        // those back.
        renamedConnections = new System.Collections.Generic.List<Connection>();
        foreach (Connection connection in document.GetAllRoutes()) {
            if (connection.RenameEndpoint(target.GetKind(), oldName, newName)) {
                renamedConnections.Add(connection);
            }
        }
        foreach (Connection route in target.GetRoutes()) {
            route.SetOwnerName(newName);
        }
        if (oldBindingName != null) {
            bindingRenameState = document.GetMidiAssignments().RenameBinding(oldBindingName, GetBindingName());
        }
        if (viewModel != null) {
            SongProject project = (object)document as SongProject;
            if (project != null) {
                project.Metronome.ReplaceMasterTransportId(oldQualifiedName, viewModel.GetQualifiedName());
            }
        }
    }
    public override void Revert(RackDocument document) {
        // Read before the old name is restored, so this is the id Apply installed, and the
        // metronome is mapped from it back to the restored one.
        string currentQualifiedName = null;
        IViewModel viewModel = target as IViewModel;
        if (viewModel != null) {
            currentQualifiedName = viewModel.GetQualifiedName();
        }
        target.SetName(oldName);
        foreach (Connection connection in renamedConnections) {
            connection.RenameEndpoint(target.GetKind(), newName, oldName);
        }
        foreach (Connection route in target.GetRoutes()) {
            route.SetOwnerName(oldName);
        }
        document.GetMidiAssignments().RestoreBinding(bindingRenameState);
        if (viewModel != null) {
            SongProject project = (object)document as SongProject;
            if (project != null) {
                project.Metronome.ReplaceMasterTransportId(currentQualifiedName, viewModel.GetQualifiedName());
            }
        }
    }
}
