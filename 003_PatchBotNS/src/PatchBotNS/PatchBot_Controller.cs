/*
 * Maps a single command-line argument to a patch target, builds a PatchBot for it and starts its
 * patch process. A console control handler is registered first, so closing the console, logging
 * off or shutting down before the PatchBot is Done sends it a "Terminated" message. Any exception
 * is written to error.log in the working directory.
 */
using System;
using System.IO;
using System.Windows;

namespace PatchBotNS
{
    public class PatchBot_Controller
    {
        /// <summary>
        /// Static so the console callback can reach the running instance; it stays null until a
        /// valid target is parsed.
        /// </summary>
        private static PatchBot m_patchBot;
        /// <summary>
        /// Held in a static field so the delegate given to native code is not garbage collected
        /// while registered.
        /// </summary>
        private static NativeMethods.ConsoleEventDelegate m_handler;

        static void Main(string[] args)
        {
            try
            {
                m_handler = new NativeMethods.ConsoleEventDelegate(ConsoleEventCallback);
                NativeMethods.SetConsoleCtrlHandler(m_handler, true);

                if (args.Length != 1)
                {
                    MessageBox.Show("This application is not intended to be run directly.  Please use the JALTEVO Portal instead.");
                    return;
                }

                EPatchTarget target = EPatchTarget.eInvalidTarget;
                // Lower-casing makes matching case-insensitive, e.g. "PTS" and "PublicTest" both
                // select ePublicTest.
                string lcArg = args[0].ToLower();

                if (lcArg == "production")
                {
                    target = EPatchTarget.eProduction;
                }
                else if (lcArg == "pts" || lcArg == "publictest")
                {
                    target = EPatchTarget.ePublicTest;
                }
                else if (lcArg == "tournament")
                {
                    target = EPatchTarget.eTournament;
                }
                else if (lcArg == "stage")
                {
                    target = EPatchTarget.eStage;
                }
                else if (lcArg == "stable")
                {
                    target = EPatchTarget.eStable;
                }

                // An argument matching none of the names leaves the target invalid.
                if (target == EPatchTarget.eInvalidTarget)
                {
                    MessageBox.Show("Unable to determine the patch target.  Argument provided: " + lcArg);
                    return;
                }

                m_patchBot = new PatchBot(target);
                m_patchBot.startPatchProcess();
            }
            catch (Exception e)
            {
                File.WriteAllText("error.log", e.ToString());
            }
        }

        private static bool ConsoleEventCallback(int eventType)
        {
            // Close, logoff and shutdown events
            if (eventType == 2 || eventType == 5 || eventType == 6)
            {
                if (m_patchBot != null && m_patchBot.Done == false)
                {
                    m_patchBot.SendMessage("Terminated", 1000);                    
                }
            }
            // Returning false passes the event on to the next registered handler, ending with the
            // default one.
            return false;
        }
    }
}
