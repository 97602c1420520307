/*
 * Base class that prefixes every message with a per-object name, as "[name] : message", and passes
 * it to the shared logger at Info, Warn or Error level.
 */
namespace MSer2Ofd
{
    using System;

    public class LoggableObj
    {
        /// <summary>
        /// Stays null until SetObjectNam4Log is called, and the brackets are then empty.
        /// </summary>
        protected String objName4Log;

        protected void SetObjectNam4Log (String s)
        {
            this.objName4Log = s;
        }

        protected void LogInfo (String s)
        {
            Logger.logger.Info (String.Format ("[{0}] : {1}", this.objName4Log, s));
        }

        protected void LogWarn (String s)
        {
            Logger.logger.Warn (String.Format ("[{0}] : {1}", this.objName4Log, s));
        }

        protected void LogError (String s)
        {
            Logger.logger.Error (String.Format ("[{0}] : {1}", this.objName4Log, s));
        }
    }
}
