/*
 * Hosts the main window that opens .geo files, starts and cancels mesh saves, and reports progress
 * from the two loading services. The constructor subscribes progress and completion callbacks with
 * MeshService and GeoMeshService; these are raised from work started with Task.Run, so each one
 * routes its UI updates through Dispatcher.Invoke. A world geo map and a meshs.geo file must both
 * be loaded before PageGeoMap is shown, and the open handler returns to the file dialog until both
 * are loaded. The Status property, set by the menu and close handlers, decides whether the
 * stop-save callback exits the process, updates the window, or does nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;

namespace GeoPreview
{
    /// <summary>
    /// Read by StopSaveMeshProcess to choose between exiting, refreshing the window, or ignoring a
    /// stopped save.
    /// </summary>
    enum ProgramStatus
    {
        Running = 0,
        Saving = 1,
        Exiting = 2,
    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the file last chosen in the open dialog; it is static, so every MainWindow
        /// instance shares it.
        /// </summary>
        private static string InputPath;
        private ProgramStatus Status { get; set; } = ProgramStatus.Running;
        public MainWindow()
        {
            // Intialize the mesh service
            MeshService.Instance.addProcessMeshDelegate(LoadMeshProcess);
            MeshService.Instance.addCompleteMeshDelegate(LoadedMeshProcess);
            MeshService.Instance.addSaveProcessMeshDelegate(SaveMeshProcess);
            MeshService.Instance.addCompleteSaveMeshDelegate(SavedMeshProcess);
            MeshService.Instance.addStopSaveMeshDelegate(StopSaveMeshProcess);

            // Intialize the geo service
            GeoMeshService.Instance.addProcessMeshDelegate(LoadGeoProcess);
            GeoMeshService.Instance.addCompleteMeshDelegate(LoadedGeoProcess);

            InitializeComponent();
        }
        /// <summary>
        /// Progress when load the files
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="percentage"></param>
        private void LoadMeshProcess(MeshCommon.Models.Mesh mesh, float percentage) 
        {
            // Raised from the loading task rather than the UI thread; Invoke is synchronous, so
            // the loader waits until the controls are updated.
            Dispatcher.Invoke(() => 
                {
                    pbLoading.Value = percentage;
                    Title = "Loaded mesh file: " + mesh.fileName;
                });
        }
        /// <summary>
        /// Load completely
        /// </summary>
        /// <param name="meshs"></param>
        private void LoadedMeshProcess(IEnumerable<MeshCommon.Models.Mesh> meshs)
        {
            Dispatcher.Invoke(() => 
                {
                    Title = "Loaded mesh files";
                    pbLoading.Value = 0;
                });
        }

        /// <summary>
        /// Progress when save the files
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="percentage"></param>
        private void SaveMeshProcess(MeshCommon.Models.Mesh mesh, float percentage) 
        {
            Dispatcher.Invoke(() => 
                {
                    pbLoading.Value = percentage;
                    Title = "Save mesh file: " + mesh.fileName;
                });
        }
        /// <summary>
        /// Saved completely
        /// </summary>
        private void SavedMeshProcess()
        {
            Dispatcher.Invoke(() => 
                {
                    // Hides the cancel item that SaveMesh_Click showed, once the save has
                    // finished.
                    Title = "Saved mesh files"; pbLoading.Value = 0;
                    miCancelSave.Visibility = Visibility.Collapsed;
                });
        }
        /// <summary>
        /// Complete when cancel the save
        /// </summary>
        private void StopSaveMeshProcess()
        {
            // Status is read on the calling thread before any dispatch. Exiting ends the process
            // at once, which is how a save cancelled from the exit or close handlers finishes the
            // shutdown. Running refreshes the window. Saving, the state set by SaveMesh_Click,
            // returns without touching the UI.
            switch(Status) 
            {
                case ProgramStatus.Exiting:
                    Environment.Exit(0);
                    return;
                case ProgramStatus.Running:
                    break;
                default:
                    return;
            }
            Dispatcher.Invoke(() => 
                {
                    Title = "Cancel saved mesh files"; pbLoading.Value = 0;
                    miCancelSave.Visibility = Visibility.Collapsed;
                });
        }

        /// <summary>
        /// Progress when load the geo files
        /// </summary>
        /// <param name="percentage"></param>
        private void LoadGeoProcess(float percentage, string process) 
        {
            Dispatcher.Invoke(() => 
                {
                    pbLoading.Value = percentage;
                    if(Title != process) Title = process;
                });
           
        }

        /// <summary>
        /// Load Geo completely
        /// </summary>
        /// <param name="geoMap"></param>
        private void LoadedGeoProcess(MeshCommon.Models.GeoMeshes geoMap)
        {
            Dispatcher.Invoke(() => 
                {
                    Title = "Loaded geo file: " + geoMap.id.ToString();
                    pbLoading.Value = 0;
                });
        }

        /// <summary>
        /// Check saving object
        /// </summary>
        private void CheckSaving() 
        {
            // The prompt appears only while a save is running. Yes only requests the stop, and the
            // save ends later through StopSaveMeshProcess. No leaves the save running.
            if(MeshService.Instance.IsSaving) 
            {
                var msg = MessageBox.Show("Cancels the save?", "Warning", MessageBoxButton.YesNo);
                switch (msg)
                {
                    case MessageBoxResult.Yes:
                        MeshService.Instance.StopSaving();
                        break;
                    case MessageBoxResult.No:
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Exit app
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExitClick(object sender, RoutedEventArgs e)
        {
            // Exiting must be set before CheckSaving so that a stop requested there makes the stop
            // callback end the process.
            Status = ProgramStatus.Exiting;
            CheckSaving();
            // A running save ends the process from its stop callback.
            if (!MeshService.Instance.IsSaving)
                Close();
        }
        /// <summary>
        /// Exit app
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // The window is already closed at this point; if the user cancels a running save,
            // StopSaveMeshProcess sees Exiting and calls Environment.Exit.
            Status = ProgramStatus.Exiting;
            CheckSaving();
        }
        /// <summary>
        /// Save file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveMesh_Click(object sender, RoutedEventArgs e)
        {
            // The save runs on a pool thread and is not awaited; progress and completion arrive
            // through the save callbacks. Status becomes Saving only after the task has been
            // queued.
            Task.Run(() => MeshService.Instance.SaveMesh());
            Status = ProgramStatus.Saving;
            miCancelSave.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Cancel save file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelSaveMesh_Click(object sender, RoutedEventArgs e)
        {
            // This only flags the loader to stop. Status goes back to Running after the flag is
            // set, and StopSaveMeshProcess refreshes the window only if Status is Running when it
            // runs.
            MeshService.Instance.StopSaving();
            Status = ProgramStatus.Running;
        }
        /// <summary>
        /// Open .geo file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Geo files (*.geo)|*.geo";
            if (openFileDialog.ShowDialog() == true)
            {
                InputPath = openFileDialog.FileName;
                // The test is a substring match on the full path, so a file such as
                // C:\maps\oldmeshs.geo is also treated as the mesh file; every other .geo file is
                // loaded as the world geo map.
                if(InputPath.Contains("meshs.geo"))
                {
                    // Loading runs on a pool thread and is awaited, so the UI stays responsive and
                    // the checks below see the finished load.
                    await Task.Run(() => MeshService.Instance.LoadGeoMeshes(InputPath));
                    if(GeoMeshService.Instance.LoadedGeoMap)
                        FrameContent.Content = new PageGeoMap();
                    else
                    {
                        var result = MessageBox.Show("Open a world geo file to continue!",
                            "Success!", MessageBoxButton.OK, MessageBoxImage.Information);

                        if (result == MessageBoxResult.OK)
                        {
                            // Reopens the dialog so the user can pick the world geo file; the
                            // handler keeps returning here until both files are loaded or the
                            // dialog is cancelled.
                            OpenFile_Click(sender, e);
                        }
                    }  
                }else
                {
                    await Task.Run(() => GeoMeshService.Instance.LoadGeoMap(InputPath));
                    if (MeshService.Instance.LoadedMesh)
                    {
                        FrameContent.Content = new PageGeoMap();
                    } else
                    {
                        // Looks for meshs.geo beside the chosen world file before asking the user;
                        // for example, D:\maps\world.geo gives D:\maps\meshs.geo.
                        string meshFilePath = Path.Combine(Path.GetDirectoryName(InputPath), "meshs.geo");
                        if(File.Exists(meshFilePath))
                        {
                            await Task.Run(() => MeshService.Instance.LoadGeoMeshes(Path.Combine(Path.GetDirectoryName(InputPath), "meshs.geo")));
                            FrameContent.Content = new PageGeoMap();
                        }
                        else
                        {
                            var result = MessageBox.Show("Not found \"meshs.geo\" file\nPlease open the \"meshs.geo\"",
                                "Warning!", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                            if (result == MessageBoxResult.OK)
                            {
                                // Reopens the dialog so the user can pick meshs.geo; that choice
                                // takes the first branch, which shows the page if GeoMeshService
                                // reports a loaded map.
                                OpenFile_Click(sender, e);
                            }
                        }
                    }
                }
            }
        }
    }
}
