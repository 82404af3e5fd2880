/*
 * Keeps the ribbon of one Outlook explorer window in step with its folder and selection. Each
 * SelectionChange restarts a one-shot 200 ms timer, so a burst of changes leads to a single
 * UpdateExplorerRibbon on a thread-pool thread. That update reads the folder's default item type
 * and the selection, sets the per-window explorerButtons table with an empty phone list, and
 * raises ExplorerInvalidateControl for the mail, contacts or calendar groups. When connected with
 * exactly one mail or contact item selected, it also starts a BackgroundWorker whose result later
 * replaces phonesAndUserContext and updates the call buttons. Close detaches the handlers,
 * disposes the pending timer and raises ExplorerClose.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using log4net;

namespace OutlookAddIn2010
{
    // *
    // * Explorer events per instance
    // *
    public partial class ExplorerWrapper
    {
        private Microsoft.Office.Interop.Outlook.Explorer explorer;
        /// <summary>
        /// Holds the pending debounce timer; it is replaced on every selection change and disposed
        /// on close.
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Replaced by a new worker for each lookup, and only the current worker keeps the
        /// completion handler attached.
        /// </summary>
        private System.ComponentModel.BackgroundWorker explorerBackgroundWorker;

        #region Events

        public event EventHandler ExplorerClose;
        public event EventHandler<IdEventArgs> ExplorerInvalidateControl;
        #endregion

        /// <summary>
        /// Button states for this explorer window only. The table is created with defaults in the
        /// constructor and updated in place by SetButtonsStatus and by each completed lookup.
        /// </summary>
        public Dictionary<string, ThisAddIn.Status> explorerButtons;
        /// <summary>
        /// Replaced with the result of each lookup that completes without cancellation.
        /// </summary>
        public ThisAddIn.PhonesAndUserContext phonesAndUserContext = new ThisAddIn.PhonesAndUserContext();

        public ExplorerWrapper(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            this.explorer = explorer;
            explorerBackgroundWorker = new System.ComponentModel.BackgroundWorker { WorkerSupportsCancellation = true };
            // The button table must exist before SelectionChange is hooked, because a selection
            // change leads to SetButtonsStatus using it.
            CreateExlorerButtonStatus();
            explorer.SelectionChange += Explorer_SelectionChange;
            ((Microsoft.Office.Interop.Outlook.ExplorerEvents_10_Event)explorer).Close += Explorer_Close;
            log.Debug("[ExplorerWrapper] created");
        }

        /// <summary>
        /// Disposing the timer stops a pending update that has not yet fired from running against a
        /// closed explorer.
        /// </summary>
        private void Explorer_Close()
        {
            log.Debug("[Explorer_Close]");
            explorer.SelectionChange -= Explorer_SelectionChange;
            ((Microsoft.Office.Interop.Outlook.ExplorerEvents_10_Event)explorer).Close -= Explorer_Close;
            timer?.Dispose();
            ExplorerClose?.Invoke(this, EventArgs.Empty);
        }

        private void CreateExlorerButtonStatus()
        {
            // Starts from the default explorer table and forces the Connect entry visible and
            // enabled; that key must exist in the default table or the indexer throws.
            explorerButtons = ButtonsGlobalStatus.CreateDefaultButtonsStatus("explorer");
            explorerButtons["Connect"].isVisible = true;
            explorerButtons["Connect"].isEnabled = true;
        }

        ~ExplorerWrapper()
        {
        }

        // *
        // * Events management
        // *
        private void Explorer_SelectionChange()
        {
            try
            {
                if (timer != null)
                {
                    try
                    {
                        timer.Dispose();
                        log.Debug("[Explorer_SelectionChange] Previous timer has been canceled");
                    }
                    catch (System.Exception ex)
                    {
                        log.WarnFormat("[Explorer_SelectionChange] Exception while disposing timer: [{0}]", ex.Message);
                    }
                }

                if (ThisAddIn.shutDown)
                {
                    log.Debug("[Explorer_SelectionChange] Timer has not been created - shut down in progress");
                }
                else
                {
                    log.Debug("New timer has been created");
                    // The callback runs on a thread-pool thread, not the Outlook thread.
                    timer = new System.Threading.Timer(new TimerCallback(UpdateExplorerRibbon), null, 200, Timeout.Infinite);
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[Explorer_SelectionChange] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        static readonly ILog log = LogManager.GetLogger(typeof(ExplorerWrapper));

        public Microsoft.Office.Interop.Outlook.Explorer Explorer
        {
            get { return explorer; }
        }

        /// <summary>
        /// Fills the ref flags from the current folder's default item type and from the selection.
        /// Returns false only when reading the folder or selection throws; the outer catch, around
        /// the flag mapping and logging, still returns true.
        /// </summary>
        private bool GetOutlookEnvironmentInfo(ref bool inCorrectExplorer, ref bool inMailsView, ref bool inContactsView,
                                                ref bool inCalendarView, ref object firstItemSelected, ref int nbSelected)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.OlItemType defaultItemType = Microsoft.Office.Interop.Outlook.OlItemType.olMailItem;
                Microsoft.Office.Interop.Outlook.Selection selection = null;

                log.Debug("[GetOutlookEnvironmentInfo] - START");

                try
                {
                    defaultItemType = explorer.CurrentFolder.DefaultItemType;

                    // The selection is read only while connected; otherwise nbSelected is 0 and no
                    // item is passed back. Outlook collections are 1-based, so selection[1] is the
                    // first item, and it is taken only when exactly one item is selected.
                    if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
                    {
                        selection = explorer.Selection;
                        if (selection != null)
                        {
                            nbSelected = selection.Count;
                            if (nbSelected == 1)
                            {
                                firstItemSelected = selection[1];
                            }
                        }

                    }
                    else
                    {
                        nbSelected = 0;
                        firstItemSelected = null;
                    }
                }
                catch (System.Exception ex)
                {
                    log.ErrorFormat("[GetOutlookEnvironmentInfo] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
                    return false;
                }

                // Contact, mail and appointment folders are the only ones handled. Any other item
                // type, such as a task folder, marks the explorer as not handled, and the caller
                // stops before touching buttons.
                if (defaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olContactItem)
                {
                    inCorrectExplorer = true;
                    inMailsView = false;
                    inContactsView = true;
                    inCalendarView = false;
                }
                else if (defaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olMailItem)
                {
                    inCorrectExplorer = true;
                    inMailsView = true;
                    inContactsView = false;
                    inCalendarView = false;
                }
                else if (defaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem)
                {
                    inCorrectExplorer = true;
                    inMailsView = false;
                    inContactsView = false;
                    inCalendarView = true;
                }
                else
                {
                    inCorrectExplorer = false;
                    inMailsView = false;
                    inContactsView = false;
                    inCalendarView = false;
                }

                log.DebugFormat(
                    "[GetOutlookEnvironmentInfo] - inCorrectExplorer:[{0}] - inMailsView:[{1}] - inContactsView:[{2}] - inCalendarView:[{3}] - nbSelected:[{4}]",
                    inCorrectExplorer.ToString(),
                    inMailsView.ToString(),
                    inContactsView.ToString(),
                    inCalendarView.ToString(),
                    nbSelected.ToString());

            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[GetOutlookEnvironmentInfo] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }

            return true;
        }

        /// <summary>
        /// Timer callback. Returns without changing buttons when there is no explorer, during
        /// shutdown, when reading the environment fails, or when the folder type is not handled.
        /// </summary>
        public void UpdateExplorerRibbon(object state)
        {
            try
            {
                object firstItemSelected = null;
                int nbSelected = 0;

                // Get environment informations
                bool inCorrectExplorer = false;
                bool inMailsView = false;
                bool inContactsView = false;
                bool inCalendarView = false;

                log.Debug("[UpdateExplorerRibbon] - START");

                if ((explorer == null) || (ThisAddIn.shutDown))
                {
                    return;
                }

                if (!GetOutlookEnvironmentInfo(ref inCorrectExplorer, ref inMailsView, ref inContactsView, ref inCalendarView, ref firstItemSelected, ref nbSelected))
                {
                    log.Debug("[UpdateExplorerRibbon] - END");
                    return;
                }

                if (!inCorrectExplorer)
                {
                    log.Debug("[UpdateExplorerRibbon] - END");
                    return;
                }

                // The phone lookup starts only when connected with exactly one item selected. In a
                // mail folder it is also skipped when ToolboxOutlook.InBadItemsStore reports the
                // explorer's store, and in calendar folders no lookup runs.
                if (ThisAddIn.connectionStatus == ThisAddIn.ConnectionStatus.Connected)
                {
                    if (nbSelected == 1 && firstItemSelected != null)
                    { 
                        if (inMailsView && !ToolboxOutlook.InBadItemsStore(explorer))
                        {
                            FindExplorerPhonesList(firstItemSelected);
                        }
                        else if (inContactsView)
                        {
                            FindExplorerPhonesList(firstItemSelected);
                        }
                        else
                        {
                            log.Debug("[UpdateExplorerRibbon] (!in mails view or in bad items store) and !in contacts view");
                        }
                    }
                    else
                    {
                        log.Debug("[UpdateExplorerRibbon] number of selected elements != 1 or first selected item is null");
                    }
                }
                

                // Buttons are first set with an empty phone list; the call buttons are refreshed
                // again when the background lookup completes.
                ButtonsEnvironment env = new ButtonsEnvironment();
                env.NbSelected = nbSelected;
                env.PhonesAndUserContext.PhonesList = new System.Collections.Generic.List<ThisAddIn.Phone>();
                env.CalendarView = inCalendarView;

                ThisAddIn.buttonsGlobalStatus.SetButtonsStatus(env, ref explorerButtons);

                // Only the groups of the current view are redrawn. Calendar views need both the
                // calendar and the appointment groups, and any other handled view falls back to
                // the mail group.
                if (inContactsView)
                {
                    RaiseInvalidateControl("ALEGroupTabContacts");
                }
                else if (inCalendarView)
                {
                    RaiseInvalidateControl("ALEGroupTabCalendar");
                    RaiseInvalidateControl("ALEGroupTabSetAppointment");
                }
                else
                {
                    RaiseInvalidateControl("ALEGroupTabMail");
                }

                log.Debug("[UpdateExplorerRibbon] - END");

            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[UpdateExplorerRibbon] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }

        private void RaiseInvalidateControl(String controlID)
        {
            if (ExplorerInvalidateControl != null)
            {
                ExplorerInvalidateControl(this, new IdEventArgs(controlID));
            }
        }

        /// <summary>
        /// Starts a background lookup of phones and user context for item. Any busy worker is asked
        /// to cancel and a new worker replaces it, so only the newest request can deliver a result.
        /// </summary>
        public void FindExplorerPhonesList(object item)
        {
            log.Debug("findExplorerPhonesList");

            // The worker is replaced and started on the Outlook thread only, so two callbacks never
            // swap it at once, and its completion runs on that thread too.
            if (ThisAddIn.outlookDispatcher != null && ThisAddIn.outlookDispatcher.InvokeRequired
                && ThisAddIn.PostToOutlookThread(() => FindExplorerPhonesList(item)))
            {
                return;
            }

            if (explorerBackgroundWorker.IsBusy)
            {
                // CancelAsync only raises a cancellation request for DoWork to see. The old worker
                // may keep running, but its completion handler is detached below and never reaches
                // this wrapper.
                explorerBackgroundWorker.CancelAsync();
            }

            // Checked after the cancel, so a shutdown still stops a running lookup without
            // starting another.
            if (ThisAddIn.shutDown)
            {
                return;
            }

            // Removing handlers that were never added, as with the worker built in the
            // constructor, has no effect.
            explorerBackgroundWorker.DoWork -= new System.ComponentModel.DoWorkEventHandler(ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork);
            explorerBackgroundWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(ExplorerBackgroundWorker_RunWorkerCompleted);
            explorerBackgroundWorker = null;

            explorerBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            explorerBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(ToolboxOutlook.FindPhonesAndUserContextBackgroundWorker_DoWork);
            explorerBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(ExplorerBackgroundWorker_RunWorkerCompleted);
            explorerBackgroundWorker.WorkerSupportsCancellation = true;
            
            explorerBackgroundWorker.RunWorkerAsync(item);
        }

        /// <summary>
        /// A cancelled run is ignored. Otherwise reading e.Result rethrows any exception from
        /// DoWork, which is logged here.
        /// </summary>
        private void ExplorerBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                log.Debug("[ExplorerBackgroundWorker_RunWorkerCompleted] - RunWorkerCompleted");

                if (!e.Cancelled)
                {
                    ThisAddIn.PhonesAndUserContext phonesListAndContext = (ThisAddIn.PhonesAndUserContext)e.Result;
                    phonesAndUserContext = phonesListAndContext;

                    // Refreshes only the call-related buttons of this window from the new context,
                    // then asks the explorer ribbon to redraw.
                    ThisAddIn.UpdateRibbonCallButtonsStatus(explorerButtons, phonesListAndContext, "");

                    ThisAddIn.InvalidateExplorerRibbonButtons();
                }
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat("[ExplorerBackgroundWorker_RunWorkerCompleted] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(ex));
            }
        }
    }
}
