/*
 * Base class for view models behind WebView2 pages: it raises property change notifications, holds
 * the page's settings JSON and works out where that page's settings are saved. OnLoaded must run
 * before OnSave, since it fills WebviewPath and SaveDirectory, which OnSave uses to name and place
 * the file. Several virtual methods are empty defaults for subclasses to override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.MVVM.Models;
using EVMENIX.Civil3D.Common.MVVM.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace EVMENIX.Civil3D.Common
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public bool Reset { get => _reset; set { _reset = value; OnPropertyChanged(); } }
        private bool _reset = true;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Settings;
        public string WebviewPath;
        public string SaveDirectory;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Dispose() { }

        public virtual void GetSelectedLayers(out Dictionary<string, List<LayerModel>> selectedLayers,
                                              out bool resetMetadata)
        {
            selectedLayers = new Dictionary<string, List<LayerModel>>();
            resetMetadata = false;
        }

        public virtual void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e) { }

        public virtual void ProcessWebMessageFromHost(string message) { }

        /// <summary>
        /// Requires an initialized CoreWebView2 and a WebView2ViewModel as the control's
        /// DataContext. The save folder is built from the user data folder, then BundleFolder, then
        /// UserDataFolderName, then the page's PathName.
        /// </summary>
        public virtual void OnLoaded(WebView2 webView)
        {
            CoreWebView2 core = webView.CoreWebView2;
            var dataFolder = core.Environment.UserDataFolder;
            WebviewPath = ((WebView2ViewModel)((WebView2)webView).DataContext).PathName;
            SaveDirectory = System.IO.Path.Combine(
                dataFolder,
                DocumentManager.BundleFolder,
                DocumentManager.UserDataFolderName,
                WebviewPath
            );
        }

        /// <summary>
        /// Saves only when both optional arguments are given and obj is a string. The JSON goes
        /// into the passed view model's Settings, but the file name and folder come from this
        /// instance, so a PathName of grading writes grading.json into SaveDirectory.
        /// </summary>
        public virtual void OnSave(object obj, ViewModelBase viewModel = null, WebView2 webview = null)
        {
            if (webview != null && viewModel != null)
            {
                if (obj is string json)
                {
                    viewModel.Settings = json;
                    JsonServices<string>.WriteJsonToUserFolder(
                        WebviewPath + ".json",
                        json,
                        SaveDirectory
                    );
                }
            }
        }
    }
}
