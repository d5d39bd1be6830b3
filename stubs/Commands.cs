// Stand-in for the maker's device framework, ELBELIA.Devices: commands, their results and the
// command processor. The processor keeps what was sent, in order, and completes it at once; with
// no processor, or one not enabled, a command completes with an exception.
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;

namespace ELBELIA.Devices.Commands
{
    public enum CommandHandlerWaitResult
    {
        Succeeded,
        Failed
    }

    public interface IDeviceCommandResult
    {
        Exception Exception { get; }

        bool CompletedSuccessfully { get; }
    }

    public class DeviceCommandResult : IDeviceCommandResult
    {
        public DeviceCommandResult(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool CompletedSuccessfully => Exception == null;

        public DeviceCommandResult Wait(bool waitForReply, int timeoutMs) => this;
    }

    public static class CommandHandler
    {
        public static CommandHandlerWaitResult Wait(IDeviceCommandResult result, bool waitForReply, int timeoutMs) =>
            result.CompletedSuccessfully ? CommandHandlerWaitResult.Succeeded : CommandHandlerWaitResult.Failed;

        public static CommandHandlerWaitResult WaitOnResult(IDeviceCommandResult result, bool waitForReply, int timeoutMs) =>
            Wait(result, waitForReply, timeoutMs);
    }

    public class CommandProcessor : IDisposable
    {
        private readonly List<string> _sent = new List<string>();

        public CommandProcessor(ICanPort canPort)
        {
        }

        public bool IsEnabled { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>What was sent, in order.</summary>
        public IReadOnlyList<string> Sent
        {
            get { lock (_sent) return _sent.ToList(); }
        }

        public void Enable() => IsEnabled = !IsDisposed;

        public void Disable() => IsEnabled = false;

        public void Dispose()
        {
            IsEnabled = false;
            IsDisposed = true;
        }

        public void ActivateCommands(IEnumerable<VCGCommand> commands)
        {
            foreach (VCGCommand command in commands)
            {
                command.IsActive = true;
            }
        }

        internal static DeviceCommandResult Send(CommandProcessor processor, string command)
        {
            if (processor == null || !processor.IsEnabled)
            {
                return new DeviceCommandResult(new InvalidOperationException($"'{command}' not sent: no enabled command processor"));
            }

            lock (processor._sent) processor._sent.Add(command);
            return new DeviceCommandResult(null);
        }
    }
}
