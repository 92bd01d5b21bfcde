/*
 * Positional record whose instances compare by value across script id, nest, unit index, virtual
 * nest index, portion and serial code.
 */
namespace IDEA.TestExecutive.App.Services
{
    public sealed record PanelDebugTarget(int ScriptId, int Nest, int UnitIndex, int VirtualNestIndex, string Portion, string SerialCode);
}
