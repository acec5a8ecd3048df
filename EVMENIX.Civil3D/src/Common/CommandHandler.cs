using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The handler of every button on the add-in's ribbon tab: a click sends the button's command
    /// parameter (for example "2DLINEWORK ", whose trailing space is the Enter) to the active
    /// drawing's command line, as if the user had typed it, so the command's [CommandMethod] runs.
    /// </summary>
    internal sealed class CommandHandler : ICommand
    {
        /// <summary>
        /// A ribbon button can always be clicked; the command itself decides what it can do.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        /// <summary>
        /// The host passes the clicked button. Without an active drawing, or for a button without
        /// a command string, nothing is sent.
        /// </summary>
        public void Execute(object? parameter)
        {
            if (parameter is not RibbonButton button || button.CommandParameter is not string command
                || string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            // Queued on the drawing's command line and echoed, as a typed command would be.
            document.SendStringToExecute(command, true, false, true);
        }
    }
}
