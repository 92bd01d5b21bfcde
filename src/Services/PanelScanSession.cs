using IDEA.TestExecutive.Core.Barcode;

namespace IDEA.TestExecutive.App.Services;

/// <summary>
///     Panels resolved by a scan, waiting to be bound to the nests that run them.
///     <see cref="Publish" /> makes them pending; <see cref="Consume" /> (unit inserted) or a start binds a nest's panel;
///     <see cref="Release" /> at nest finish drops it unless the publication is persistent.
/// </summary>
public class PanelScanSession
{
    private readonly object _gate = new();
    private readonly Dictionary<int, ResolvedPanelScan> _pending = new();
    private readonly Dictionary<int, ResolvedPanelScan> _assigned = new();
    private bool _persistent;

    public void Publish(IReadOnlyList<ResolvedPanelScan> panels, bool persistent)
    {
        lock (_gate)
        {
            _pending.Clear();
            _persistent = persistent;
            foreach (var panel in panels)
            {
                foreach (var nest in panel.Configuration.Assignments.Select(assignment => assignment.Nest).Distinct())
                {
                    if (_assigned.TryGetValue(nest, out var bound) && bound.ExecutionId == panel.ExecutionId)
                    {
                        throw new InvalidOperationException("This panel execution was already bound to its nests.");
                    }
                    _pending[nest] = panel;
                }
            }
        }
    }

    /// <summary>Binds the pending panel of a nest; false when none is pending.</summary>
    public bool Consume(int nest)
    {
        lock (_gate)
        {
            if (!_pending.Remove(nest, out var panel))
            {
                return false;
            }
            _assigned[nest] = panel;
            return true;
        }
    }

    /// <summary>The panel bound to a nest, or the one pending for it.</summary>
    public ResolvedPanelScan? GetAssigned(int nest)
    {
        lock (_gate)
        {
            return _assigned.TryGetValue(nest, out var panel) || _pending.TryGetValue(nest, out panel) ? panel : null;
        }
    }

    public void Release(int nest)
    {
        lock (_gate)
        {
            if (!_persistent)
            {
                _assigned.Remove(nest);
            }
        }
    }

    public void InvalidatePending()
    {
        lock (_gate)
        {
            _pending.Clear();
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _pending.Clear();
            _assigned.Clear();
            _persistent = false;
        }
    }
}
