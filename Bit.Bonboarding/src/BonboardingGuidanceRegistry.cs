using System;
using System.Collections.Generic;

namespace Bit.Bonboarding;

/// <summary>
/// The checklists the lib's own guidance works with.
/// </summary>
internal sealed class BonboardingGuidanceRegistry
{
    /// <summary>
    /// Every access to the checklist list goes through this lock; readers get a copy, so
    /// enumerating it never races a writer.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Registration order is kept, and the Checklists array returns items in that order.
    /// </summary>
    private readonly List<BonboardingChecklistDefinition> _checklists = new();

    /// <summary>Raised when a record the lib's own guidance reads from has changed.</summary>
    private EventHandler? RecordsChanged;

    /// <summary>Raised - with the checklist's id - when a checklist's items have changed.</summary>
    private EventHandler<string>? ChecklistChanged;

    /// <summary>The checklists registered so far.</summary>
    public BonboardingChecklistDefinition[] Checklists { get { lock (this._sync) { return this._checklists.ToArray(); } } }

    /// <summary>Tells the lib's own guidance its records have changed.</summary>
    public void RaiseRecordsChanged() => this.RecordsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Tells the host a registered checklist's items have changed.</summary>
    public void RaiseChecklistChanged(string checklistId) => this.ChecklistChanged?.Invoke(this, checklistId);
}
