/*
 * Lets a user log in to Rally, pick a task template from settings, and create its rows as tasks
 * under one story. On load, the template keys from settings fill the list box, and each selection
 * builds a fresh task list bound to the grid. Login opens the shared connection in RallydevHelper,
 * keeps the workspace reference and fills the user combo. The create button packs credentials,
 * rows, story id and the actuals flag into a TaskRequest and runs CreateTasks on a
 * BackgroundWorker, whose progress reports drive the status text and progress bar. Creating relies
 * on Login having run first, because every helper call uses the connection that Initilize sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Solvelin.Rallydev.Helper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs CreateTasks off the UI thread; its ProgressChanged events carry the count back to
        /// the window.
        /// </summary>
        BackgroundWorker bgTasks = new BackgroundWorker();

        /// <summary>
        /// Rows of the currently selected template, replaced on every selection change.
        /// </summary>
        List<Model.Task> tasks = new List<Model.Task>();

        /// <summary>
        /// Set by Login_Click and passed to every CreateTask call; it stays null until a login
        /// succeeds.
        /// </summary>
        public string WorkspaceRef { get; set; }

        public List<Model.RallyUser> Users { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            // ReportProgress throws InvalidOperationException unless this is true.
            bgTasks.WorkerReportsProgress = true;
            bgTasks.DoWork += new DoWorkEventHandler(bgTasks_DoWork);
            bgTasks.ProgressChanged += new ProgressChangedEventHandler(bgTasks_ProgressChanged);
        }

        /// <summary>
        /// ProgressPercentage carries the 1-based number of the task being sent, not a percentage,
        /// and UserState the total, e.g. third of five shows "Updating Tasks 3 of 5" with the bar
        /// at 3 of a maximum of 5.
        /// </summary>
        void bgTasks_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.txtStatus.Text = "Updating Tasks " + e.ProgressPercentage + " of " + e.UserState.ToString();
            this.progressBar.Value = e.ProgressPercentage;
        }

        void bgTasks_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the TaskRequest built in Button_Click.
            CreateTasks(e.Argument as TaskRequest);
        }

        /// <summary>
        /// Looks up the story once, then creates the rows in list order, reporting progress before
        /// each create; an exception from the lookup or any create ends the batch with a single
        /// message.
        /// </summary>
        private void CreateTasks(TaskRequest req)
        {
            try
            {
                // An empty reference means no story matched the entered id.
                var storyRef = RallydevHelper.GetStoryRef(req);
                if (!string.IsNullOrEmpty(storyRef))
                {
                    int i = 0;
                    foreach (var item in req.Tasks)
                    {
                        // Pre-increment makes the first report 1, so the last report equals Count
                        // and fills the bar.
                        bgTasks.ReportProgress(++i, req.Tasks.Count);
                        var createResult = RallydevHelper.CreateTask(req, storyRef, this.WorkspaceRef,  item);
                        if (!createResult.Success)
                        {
                            // The first failure stops the batch, leaving earlier tasks created and
                            // later ones not sent, and no success message follows.
                            MessageBox.Show(createResult.Errors[0], "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    MessageBox.Show("Tasks Created succesfully for Use story : " + req.StoryId , "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                }
                else
                {
                    MessageBox.Show("Cant get the story reference, failed to create tasks", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Check your Credentials and Network connection... " + ex.Message, "Something went wrong", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A click while a previous batch is still running is ignored, since RunWorkerAsync
            // would throw.
            if (bgTasks.IsBusy)
            {
                return;
            }

            // Tasks is the same list object the grid shows; an unchecked or indeterminate box both
            // give false.
            TaskRequest req = new TaskRequest { User = this.txtUser.Text, Pwd = this.txtPwd.Password, Tasks = this.dataGridTasks.ItemsSource as List<Model.Task>, StoryId = this.txtStoryId.Text ,shouldUpdateActuals = this.chkUpdateActuals.IsChecked.GetValueOrDefault(false)};
            // The maximum matches the row count so the ordinals reported per task map directly
            // onto the bar.
            this.progressBar.Maximum = req.Tasks.Count;
            this.progressBar.Value = 0;

            bgTasks.RunWorkerAsync(req);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each entry is the key of another setting that holds that template's task names.
            var templates = Properties.Settings.Default.Templates;
            foreach (var t in templates)
            {
                this.lstTemplates.Items.Add(t);
            }

            // Selecting the first entry raises SelectionChanged, which fills the grid before any
            // user action.
            lstTemplates.SelectedIndex = 0;

        }

        private void lstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grid is detached and handed a new list, then reattached so it redraws; a running
            // batch keeps enumerating the old list.
            this.dataGridTasks.ItemsSource = null;
            this.tasks = new List<Model.Task>();

            // With nothing selected, the "DefectTemplate" setting is used.
            var templateKey = lstTemplates.SelectedItem == null ? "DefectTemplate" : lstTemplates.SelectedItem.ToString();
            var taskNames = Properties.Settings.Default[templateKey] as System.Collections.Specialized.StringCollection;
            foreach (var item in taskNames)
            {
                // Rows start with an estimate of zero and no owner.
                tasks.Add(new Model.Task { Name = item, Estimate = 0.0f });

            }
                        
            this.dataGridTasks.ItemsSource = tasks;
            
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Replaces the shared connection; the workspace and user queries below go through
                // it, and any failure shows one message without its detail.
                RallydevHelper.Initilize(txtUser.Text, txtPwd.Password);
                WorkspaceRef = RallydevHelper.GetWorkspace();
                this.Users = RallydevHelper.GetUsers();
                // The combo lists the enabled users sorted by name, as GetUsers returns them.
                cmbUsers.ItemsSource = Users;
            }
            catch
            {
                MessageBox.Show("Check your Credentials and Network connection... ", "Something went wrong", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

    }
}
