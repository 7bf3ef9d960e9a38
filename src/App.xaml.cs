using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;
using cer_component.viewmodels;
using cer_component.views;

namespace cer_component
{
    /// <summary>
    /// cer_component.exe &lt;report description file&gt;: creates the report's Process, the view
    /// models on it and the main window, and answers the events that the view models raise.
    /// </summary>
    public partial class App : Application
    {
        private EditViewModel m_editViewModel;
        private DetailsViewModel m_detailsViewModel;
        private LoadingViewModel m_loadingViewModel;
        private ResultViewModel m_resultViewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var process = new CORE.Process(e.Args[0]);
            // Made before the first PrepareReport, so that it hears EndPrepareData.
            m_detailsViewModel = new DetailsViewModel(process);
            BindingOperations.EnableCollectionSynchronization(m_detailsViewModel.Files, m_detailsViewModel.Files);
            m_editViewModel = new EditViewModel(process);
            m_loadingViewModel = new LoadingViewModel(process);
            m_resultViewModel = new ResultViewModel(process);
            foreach (var viewModel in new BaseViewModel[] { m_editViewModel, m_detailsViewModel, m_loadingViewModel, m_resultViewModel, m_editViewModel.NoticeWindowViewModel })
            {
                viewModel.EventRaised += ViewModel_EventRaised;
            }
            MainWindow = MakeWindow(new Window { Title = process.GetProductName(), Content = m_editViewModel });
            // What the main window shows last is disposed with it; the edit screen, which waits
            // for its tasks there, is disposed too.
            MainWindow.Closed += (sender, args) => m_editViewModel.Dispose();
            MainWindow.Show();
        }

        // The view model of a window: what it shows, or, for NoticeWindow, its DataContext.
        private static BaseViewModel ViewModelOf(Window window)
        {
            return window.Content as BaseViewModel ?? window.DataContext as BaseViewModel;
        }

        private static Window MakeWindow(Window window)
        {
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ResizeMode = ResizeMode.NoResize;
            window.Closing += (sender, args) => args.Cancel = null == ViewModelOf(window).CloseWindowCommand;
            window.Closed += (sender, args) => ViewModelOf(window).Dispose();
            return window;
        }

        // View models and the Process raise events on worker threads too: each is answered on the
        // dispatcher, later, so that a view model that waits for its tasks never blocks on it.
        private void ViewModel_EventRaised(object sender, BaseViewModel.EventType type)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (type)
                {
                    case BaseViewModel.EventType.RunSend:
                        MainWindow.Content = m_loadingViewModel;
                        break;
                    case BaseViewModel.EventType.EndLoading:
                        MainWindow.Content = m_resultViewModel;
                        break;
                    case BaseViewModel.EventType.ShowDetails:
                        if (!Windows.Cast<Window>().Any(w => w.Content == m_detailsViewModel))
                        {
                            MakeWindow(new Window { Title = MainWindow.Title, Content = m_detailsViewModel, Owner = MainWindow }).Show();
                        }
                        break;
                    case BaseViewModel.EventType.ShowNotice:
                        MakeWindow(new NoticeWindow { Title = MainWindow.Title, DataContext = m_editViewModel.NoticeWindowViewModel, Owner = MainWindow }).ShowDialog();
                        break;
                    case BaseViewModel.EventType.CloseWindow:
                        foreach (var window in Windows.Cast<Window>().Where(w => ViewModelOf(w) == sender).ToList())
                        {
                            window.Close();
                        }
                        break;
                }
            }));
        }

        private void OpenLink(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.ToString());
            e.Handled = true;
        }
    }
}
