/*
 * Wraps each log4net logger in AVTLogImpl, so callers get ILog plus Enter. Enter writes "Enter
 * <method>" at Debug level, so the line appears only when that logger allows Debug.
 */
using System;
using log4net.Core;

namespace log4net.Ext.GARVIDEX
{
    /// <summary>
    /// log4net's ILog with a trace line for entering a method.
    /// </summary>
    public interface IAVTLog : ILog
    {
        void Enter(string methodName);
    }

    public class AVTLogImpl : LogImpl, IAVTLog
    {
        public AVTLogImpl(ILogger logger) : base(logger)
        {
        }

        public void Enter(string methodName)
        {
            Debug("Enter " + methodName);
        }
    }

    public static class GARVIDEXLogManager
    {
        public static IAVTLog GetLogger(Type type)
        {
            return new AVTLogImpl(LogManager.GetLogger(type).Logger);
        }
    }
}
