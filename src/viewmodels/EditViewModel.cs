/*
 * Drives the page where the user adds an email and comments and starts sending. Email and comments
 * are read from and written to the process directly. Sending validates both first, then prepares
 * and sends the report on a background task that a shared cancellation source can stop.
 * ReceivedSolution events rebuild SolutionViewModel. Disposal cancels the work and waits for the
 * stored preparation and send tasks.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CORE;
using System.ComponentModel;

namespace cer_component.viewmodels
{
    public class EditViewModel : BaseViewModel
    {
        private readonly Process m_process;
        /// <summary>
        /// One source for the view model's lifetime. Once cancelled in onDisposing, it also cancels
        /// any later send.
        /// </summary>
        private readonly CancellationTokenSource m_cancelSource = new CancellationTokenSource();
        private Task m_prepareDetailsTask;
        private Task m_sendReportTask;
        /// <summary>
        /// The longest comment SendReport accepts, counted in characters.
        /// </summary>
        private const int CommentMaxLength = 4000;

        public EditViewModel(Process process)
        {
            m_process = process;
            m_process.PropertyChanged += Process_PropertyChanged;
            NoticeWindowViewModel = new NoticeWindowViewModel();
            // When the process requires sending, the close command is cleared so this page offers
            // none.
            if (m_process.IsRequiredSend()) CloseWindowCommand = null;
        }

        private void Process_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ProcessEvents.ReceivedSolution)
            {
                ShowInClientSolution();
            }
        }

        /// <summary>
        /// Public so it can also be called directly, not only from the ReceivedSolution event. A
        /// null solution clears the view model. Because SolutionViewModel is an auto-property, the
        /// change is notified by hand.
        /// </summary>
        public void ShowInClientSolution()
        {
            lock (this)
            {
                var solution = m_process.GetReportSolution();
                if (solution != null)
                {
                    Process.LogInfo("show up in-client roundtrip '" + solution.SolutionName + "' in UI");
                    SolutionViewModel = new SolutionContentViewModel(solution);
                }
                else
                {
                    SolutionViewModel = null;
                }
                NotifyPropertyChange("SolutionViewModel");
            }
        }

        /// <summary>
        /// Cancels first, so a running send sees IsCancellationRequested and a send task that has
        /// not started is skipped. It then blocks until both stored tasks finish.
        /// </summary>
        protected override void onDisposing()
        {
            m_cancelSource.Cancel();
            if (m_prepareDetailsTask != null)
            {
                m_prepareDetailsTask.Wait();
            }
            if (m_sendReportTask != null)
            {
                m_sendReportTask.Wait();
            }
        }

        public SolutionContentViewModel SolutionViewModel { get; set; }

        public System.Windows.Input.ICommand ShowDetailsCommand
        {
            get
            {
                // Each get returns a new command instance.
                return new DelegateCommand(ShowDetails);
            }
        }

        private void ShowDetails(object context)
        {
            // Only the latest task is kept. If the command runs twice, onDisposing waits on the
            // second task only.
            m_prepareDetailsTask = Task.Run(() =>
                {
                    // The view is told to switch to details before preparation starts, so it can
                    // show progress while PrepareReport runs.
                    RaiseEvent(BaseViewModel.EventType.ShowDetails);
                    m_process.PrepareReport();
                });
        }

        public System.Windows.Input.ICommand SendCommand
        {
            get
            {
                return new DelegateCommand(SendReport);
            }
        }

        /// <summary>
        /// Checks run in order: email first, then comment length. The first failure sets the notice
        /// text, then raises ShowNotice, and stops without sending.
        /// </summary>
        private void SendReport(object context)
        {

            if (!ValidateEmail(UserEmail))
            {
                NoticeWindowViewModel.Content = cer_component.strings.TranslationSource.Instance["Label_NoticeWindow_Text_1"];
                RaiseEvent(BaseViewModel.EventType.ShowNotice);
                return;
            }

            if (UserComments.Length > CommentMaxLength)
            {
                NoticeWindowViewModel.Content = cer_component.strings.TranslationSource.Instance["Label_NoticeWindow_Text_2"];
                RaiseEvent(BaseViewModel.EventType.ShowNotice);
                return;
            }

            // The stored task is the continuation, so waiting on it in onDisposing covers both
            // preparation and the send call.
            m_sendReportTask = Task.Run(() =>
                {
                    RaiseEvent(BaseViewModel.EventType.RunSend);
                    m_process.PrepareReport();
                }, m_cancelSource.Token).ContinueWith(t =>
                {
                    // The token is passed only to Task.Run. The continuation therefore always runs
                    // and must check for cancellation itself.
                    if (t.IsCanceled) return;
                    // A report whose preparation failed isn't sent: the loading ends on the failed
                    // result.
                    if (t.IsFaulted)
                    {
                        RaiseEvent(BaseViewModel.EventType.EndLoading);
                        return;
                    }
                    // The process gets a callback it can poll to stop the send once disposal has
                    // cancelled the source.
                    m_process.SendReport(() => m_cancelSource.IsCancellationRequested);
                });
        }

        public bool EnableUserEmail
        {
            get
            {
                // The email is editable, and checked, only when the process has no subscription
                // email.
                return String.IsNullOrEmpty(m_process.GetSubscriptionEmail());
            }
        }

        public string UserEmail
        {
            get
            {
                return m_process.GetUserEmail();
            }
            set
            {
                m_process.SetUserEmail(value);
                NotifyPropertyChange("UserEmail");
            }
        }

        public string UserComments
        {
            get
            {
                return m_process.GetUserComments();
            }
            set
            {
                m_process.SetUserComments(value);
                NotifyPropertyChange("UserComments");
            }
        }

        public string LeadingLabelString
        {
            get
            {
                // The product name fills the {0} placeholder of the translated label.
                return string.Format(cer_component.strings.TranslationSource.Instance["Label_EditView_Text_1"], m_process.GetProductName()); 
            }
        }

        public string BottomLabel
        {
            get
            {
                // The choice of label follows whether the email field is editable.
                if (!EnableUserEmail) return cer_component.strings.TranslationSource.Instance["Label_EditView_Text_6"];
                return cer_component.strings.TranslationSource.Instance["Label_EditView_Text_5"];
            }
        }

        public NoticeWindowViewModel NoticeWindowViewModel { get; }

        public string WhatHappensUrl
        {
            get
            {
                // The link is built from the client's locale and version, read again on each get.
                string clientLang = m_process.GetLocaleID();
                string clientVersion = m_process.GetClientVersion();

                return $"https://errorreport.example/whatHappens.jsp?language={clientLang}&version={clientVersion}";
            }
        }

        public string PrivacyStatementUrl
        {
            get
            {
                return cer_component.utils.PrivacyStatement.Url(m_process.GetLocaleID());
            }
        }

        private bool ValidateEmail(string email)
        {
            if (!EnableUserEmail)
                return true;

            email = email.Trim();
            if (string.IsNullOrEmpty(email))
                return true;

            try
            {
                Match match = Regex.Match(email, @"^([^@\s]+)@([^@\s]+\.[^@\s]+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
                if (!match.Success)
                {
                    return false;
                }

                // Groups[0] is the whole match, so Skip(1) leaves the local part and the domain.
                foreach (var group in match.Groups.Cast<Group>().Skip(1))
                {
                    string s = group.Value;
                    if (s.StartsWith(".") || s.EndsWith("."))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
