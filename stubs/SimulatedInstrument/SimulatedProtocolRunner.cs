// Stand-in for the instrument plug-in's protocol runner: the ProtocolRunnerBase subclass that
// makes the simulated instrument's executable steps for a protocol walk.
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;

namespace Brimerel.MIP.Platform.SimulatedInstrument
{
    public class SimulatedProtocolRunner : ProtocolRunnerBase
    {
        /// <summary>
        /// Prepares a run: plate in before each plate, plate out after it, and the protocol tree.
        /// </summary>
        public override bool InitializeExecution(Session session, bool leavePlateInAfterExecution, decimal trayZHeight = 0,
            bool useOpticalResponseCorrection = false, bool checkPlateInserted = false)
        {
            ClearCollections();
            LeavePlateInAfterExecution = leavePlateInAfterExecution;
            LayoutData = new LayoutData(session.PlateLayout);
            PlateInSteps.Add(new PlateStep("in"));
            PlateOutSteps.Add(new PlateStep("out"));
            if (!leavePlateInAfterExecution)
            {
                ProtocolFinalizationCmds.Enqueue(new PlateStep("out"));
            }
            return InitProtocol(session.Protocol);
        }

        protected override bool CreateExecutableStep(IProtocolStep domainStep, uint currentIteration)
        {
            if (domainStep.Type.IsMeasurementStepType())
            {
                AddLast(new MeasurementStep(domainStep, LayoutData.CurrentPlateId, LayoutData.CurrentArea, currentIteration));
            }
            else
            {
                AddLast(new ActionStep(domainStep));
            }
            return true;
        }

        protected override bool CreateExecutableLoopStep(IProtocolStep measurementStep, IProtocolStep kineticLoopStep = null,
            IEnumerable<IProtocolStep> dispenseSteps = null, IProtocolStep wellLoopStep = null)
        {
            AddLast(new MeasurementStep(measurementStep, LayoutData.CurrentPlateId, LayoutData.CurrentArea, 0,
                GetNumberOfIterations(kineticLoopStep), GetIterationInterval(kineticLoopStep), kineticLoopStep));
            return true;
        }

        protected override IExecutableStep CreateExecutableUserInteractionStep(string message, bool timeExpired,
            bool timeExpiredOrUserAction, bool userAction, TimeSpan wait, bool addEntryToRunLog = true)
        {
            return new UserInteractionStep(message, addEntryToRunLog);
        }

        protected override IExecutableStep CreateBackGroundShakeStep(IProtocolStep loopStep, bool onOff)
        {
            return new ShakeStep(onOff);
        }

        protected override IExecutableStep CreateWaitStep(IProtocolStep loopStep, bool start, bool wait, uint timer, TimeSpan time)
        {
            return new TimerStep(start, timer, time);
        }

        /// <summary>
        /// A well loop runs its body once for each well of the current area.
        /// </summary>
        protected override void InitWellLoopStep(ExecutableProtocolTreeNode node)
        {
            if (node.Children.Count == 0 || LayoutData.CurrentArea.Count == 0)
            {
                return;
            }
            var package = new ExecPackage
            {
                ExecutionNode = node,
                Area = new List<Point2D>(LayoutData.CurrentArea),
                Wells = new Queue<Point2D>(LayoutData.CurrentArea),
                ExecutionQueue = new Queue<ExecutableProtocolTreeNode>(),
                StepStartTime = DateTime.UtcNow
            };
            ControlStepStack.Push(package);
            FireStepStartedEvent(node.Step, package.StepStartTime);
            HandleWellLoopStep();
        }

        protected override void HandleWellLoopStep()
        {
            var package = ControlStepStack.Peek();
            if (package.ExecutionQueue.Count > 0)
            {
                GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);
                return;
            }
            if (package.Wells.Count > 0)
            {
                LayoutData.CurrentArea = new List<Point2D> { package.Wells.Dequeue() };
                FireCurrentLoopIterationEvent(new StepIterationChangedEventArgs
                {
                    IsWellLoopIterationChanged = true,
                    DomainStepId = package.ExecutionNode.Step.Id,
                    WellLoopStepId = package.ExecutionNode.Step.Id,
                    WellLoopIteration = (int)package.CompletedIterations++,
                    WellLoopCount = package.Area.Count
                });
                package.ExecutionQueue = new Queue<ExecutableProtocolTreeNode>(package.ExecutionNode.Children);
                GetNextStepFromExecutableNodeQueue(package.ExecutionQueue);
                return;
            }
            ControlStepStack.Pop();
            LayoutData.CurrentArea = new List<Point2D>(package.Area);
            HandleDuration(package.ExecutionNode.Step, package.StepStartTime);
            FireStepEndedEvent(package.ExecutionNode.Step, DateTime.UtcNow);
        }
    }
}
