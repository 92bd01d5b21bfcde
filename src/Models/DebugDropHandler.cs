using GongSolutions.Wpf.DragDrop;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.Tests;
using IDEA.TestExecutive.Tests.Models;
using Serilog;
using System.Windows;

namespace IDEA.TestExecutive.App.Models;

/// <summary>
/// Drag and Drop handler for Tester run options. Handles both Stack Pointer drag
/// and Breakpoint drag.
/// </summary>
public class DebugDropHandler : IDropTarget
{
    //Save the step that previously had a Hit or Breakpoint
    private Step? previousStep;
    private readonly TestManager TestManager;

    //Step the stack pointer was dragged to
    private Step? NewStep;

    //Flag that gets the initial state of the Hit property
    private bool? IsHitOriginalState;

    public DebugDropHandler(TestManager testManager)
    {
        TestManager = testManager;
    }

    /// <summary>
    /// When the data is being dragged over a target, this method gets executed
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        if (TestManager.Panel is not null)
        {
            dropInfo.Effects = DragDropEffects.None;
            return;
        }

        if (dropInfo.Data is not Step sourceStep || dropInfo.TargetItem is not Step targetStep)
        {
            return;
        }

        IsHitOriginalState ??= sourceStep.IsHit;
        dropInfo.Effects = DragDropEffects.Move;

        if (IsHitOriginalState.Value)
        {
            NewStep = HandleStackPointerDrag(sourceStep, targetStep);
        }
        else
        {
            HandleBreakpointDrag(sourceStep, targetStep);
        }
    }

    private Step? HandleStackPointerDrag(Step sourceStep, Step targetStep)
    {
        //Dropped in the same item
        if (sourceStep == targetStep)
        {
            if (!sourceStep.IsHit)
            {
                //Logs
                Log.Verbose("Setting isHit to step: {Name}", sourceStep.Name);

                sourceStep.IsHit = true;

                if (previousStep is not null)
                {
                    previousStep.IsHit = false;
                    Log.Verbose("Clearing isHit to step: {Name}", previousStep.Name);
                }
            }
            return sourceStep;
        }

        //From here and below --> Dropped in another item
        //Assign step only on first pass
        if (previousStep is null)
        {
            previousStep = targetStep;
            Log.Verbose("assign PreviousStep to step: {Name}", targetStep.Name);
        }

        //If hit
        if (targetStep.IsHit)
        {
            return targetStep;
        }

        //Clear previous isHit
        previousStep.IsHit = false;
        sourceStep.IsHit = false;
        Log.Verbose("cleared isHit to step: {Name}", sourceStep.Name);
        Log.Verbose("cleared isHit to step: {Name}", previousStep.Name);

        //Mark new target step as hit
        targetStep.IsHit = true;
        Log.Verbose("set isHit to step: {Name}", targetStep.Name);

        previousStep = targetStep;

        return targetStep;
    }

    private void HandleBreakpointDrag(Step sourceStep, Step targetStep)
    {
        if (sourceStep.IsHit || targetStep.HasBreakpoint)
        {
            return;
        }

        if (sourceStep == targetStep)
        {
            if (!sourceStep.HasBreakpoint)
            {
                sourceStep.HasBreakpoint = true;
                if (previousStep != null)
                {
                    previousStep.HasBreakpoint = false;
                }
            }
            return;
        }

        //From here and below --> Dropped in another item
        //Assign step only on first pass
        previousStep ??= targetStep;

        //If breakpoint
        if (targetStep.HasBreakpoint)
        {
            return;
        }

        //Clear previous breakpoint
        previousStep.HasBreakpoint = false;
        sourceStep.HasBreakpoint = false;

        //Mark new target step with breakpoint
        targetStep.HasBreakpoint = true;

        previousStep = targetStep;
    }

    /// <summary>
    /// If the drop movement was valid, perform the following actions
    /// </summary>
    public void Drop(IDropInfo dropInfo)
    {
        if (TestManager.Panel is not null)
        {
            throw new NotSupportedException("Panel step moves are unsupported.");
        }

        if (NewStep != null && TestManager.Status == ScriptRunnerStatus.Paused)
        {
            TestManager.MoveTo(NewStep);
        }

        IsHitOriginalState = null;
        previousStep = null;
        NewStep = null;
    }
}
