// Stand-in for the host's Torritix.DordeTor.Client.Diagnostics: the flow manager that runs the
// wizard steps one after the other, each with a time limit in seconds.
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;

namespace Torritix.DordeTor.Client.Diagnostics
{
    /// <summary>Signals a step sends to the flow manager.</summary>
    public enum FlowStateSignalStatus
    {
        SendMessageToUI, AlreadyRunning, Complete, UPDATED, Success,
        Completed, ProtocolUpdated, MigrationInfoStatus, Running,
        MarkupError, ExternalError, Stopped
    }

    public enum ECompletedReason { cancelRequestExecuted }

    public class FlowManagerReturnData
    {
        public ECompletedReason completedReason { get; set; }
        public string FlowStep { get; set; }

        public override string ToString() => $"{FlowStep}: {completedReason}";
    }

    public interface IFlowStep
    {
        string Name { get; }
        BaseCommand Command { get; }
        int TimeLimitInSeconds { get; }
    }

    public class FlowStep(string name, BaseCommand command, int timeLimitInSeconds) : IFlowStep
    {
        public string Name { get; } = name;
        public BaseCommand Command { get; } = command;
        public int TimeLimitInSeconds { get; } = timeLimitInSeconds;
    }

    public interface IFlowManager
    {
        event EventHandler<FlowManagerReturnData> OnScanStatusChanged;
        void Start(List<IFlowStep> steps, IMessageRouterManager messageRouter, bool startNow);
        void SignalStepStatusChaged(string status);
        string GetCurrentFlowStep();
    }

    /// <summary>
    /// Runs steps in order. Signals that report a step done send the next step's command; signals
    /// that report progress restart the step's time limit; error signals end the flow. A lapsed
    /// time limit raises <see cref="OnScanStatusChanged"/> with cancelRequestExecuted.
    /// </summary>
    public class FlowManager : IFlowManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(FlowManager));
        private readonly object syncObject = new();
        private readonly Timer timer;
        private List<IFlowStep> steps = new();
        private int current = -1;
        private IMessageRouterManager router;

        public FlowManager()
        {
            timer = new Timer(_ => OnTimeLimitLapsed());
        }

        public event EventHandler<FlowManagerReturnData> OnScanStatusChanged;

        public void Start(List<IFlowStep> flowSteps, IMessageRouterManager messageRouter, bool startNow)
        {
            lock (syncObject)
            {
                steps = flowSteps;
                router = messageRouter;
                current = -1;
            }
            MoveNext();
        }

        public void SignalStepStatusChaged(string status)
        {
            Logger.Info($"Flow step {GetCurrentFlowStep()} signalled {status}");
            switch (Enum.Parse<FlowStateSignalStatus>(status, true))
            {
                case FlowStateSignalStatus.SendMessageToUI:
                case FlowStateSignalStatus.AlreadyRunning:
                case FlowStateSignalStatus.Complete:
                case FlowStateSignalStatus.UPDATED:
                case FlowStateSignalStatus.Success:
                    MoveNext();
                    break;
                case FlowStateSignalStatus.MarkupError:
                case FlowStateSignalStatus.ExternalError:
                case FlowStateSignalStatus.Stopped:
                    lock (syncObject)
                    {
                        current = steps.Count;
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    break;
                default:
                    lock (syncObject)
                    {
                        RestartTimeLimit();
                    }
                    break;
            }
        }

        public string GetCurrentFlowStep()
        {
            lock (syncObject)
            {
                return current >= 0 && current < steps.Count ? steps[current].Name : string.Empty;
            }
        }

        private void MoveNext()
        {
            IFlowStep step;
            lock (syncObject)
            {
                if (current >= steps.Count - 1)
                {
                    current = steps.Count;
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                step = steps[++current];
                RestartTimeLimit();
            }
            Logger.Info($"Flow step {step.Name} started");
            router.ProcessInternalRequest(step.Command);
        }

        private void RestartTimeLimit()
        {
            if (current >= 0 && current < steps.Count)
            {
                timer.Change(HostSettings.Seconds(steps[current].TimeLimitInSeconds), Timeout.InfiniteTimeSpan);
            }
        }

        private void OnTimeLimitLapsed()
        {
            string step = GetCurrentFlowStep();
            if (step.Length == 0)
            {
                return;
            }
            Logger.Info($"Flow step {step} reached its time limit");
            OnScanStatusChanged?.Invoke(this, new FlowManagerReturnData { completedReason = ECompletedReason.cancelRequestExecuted, FlowStep = step });
        }
    }
}
