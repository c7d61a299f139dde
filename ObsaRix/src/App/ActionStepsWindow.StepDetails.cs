/*
 * Fills the action-type editor for a selected step and handles the header action click. The
 * editable selector's text comes from one field of the step's JSON user parameters. A background
 * load of installed software names, started once and cached in bxa, then becomes the selector's
 * list. A generation counter makes a call that resumes after a newer selection skip its UI
 * updates. The header click wraps the click data in a ClickContext and passes its cax member to
 * RunAsyncTask.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;

namespace App
{
    public sealed partial class ActionStepsWindow : Window
    {
        private async void OnHeaderActionClick(object sender, RoutedEventArgs e)
        {
            ClickContext context = new ClickContext();
            context.owner = this;
            context.sender = sender;
            context.eventArgs = e;
            await RunAsyncTask(context.cax);
        }

        private async Task ShowStepDetailsAsync(ActionStepsModel step)
        {
            // Every call takes a new number, so a later call makes earlier ones stale: if call A
            // gets 5 and call B then gets 6, A finds 5 != 6 when its await ends and returns
            // without touching the UI.
            int generation = ++editorGeneration;
            selectedStep = step;
            ActionTypeSelector.SelectedIndex = -1;
            // A null step, or JSON without that key, gives an empty string through the ?. and ??
            // chain.
            ActionTypeSelector.Text = ((step != null) ? (JObject.Parse(step.as_user_params)[ResourceStrings.aac(-1623137511)]?.ToString() ?? string.Empty) : string.Empty);
            PlaceholderGrid.Visibility = Visibility.Visible;
            ActionTypeSelector.Focus();
            byu.Text = ResourceStrings.aac(-1623137492);
            // The load starts only while bxa is null, so later calls await the same cached task
            // instead of loading the list again.
            if (bxa == null)
            {
                bxa = Task.Run<List<string>>(InstalledSoftwareCatalog.GetSoftwareNames);
            }

            try
            {
                List<string> result = await bxa;
                // Stops here if a newer call started, the placeholder was hidden, or the window
                // unloaded during the wait.
                if (generation != editorGeneration || PlaceholderGrid.Visibility != Visibility.Visible || !IsLoaded)
                {
                    return;
                }

                // The text is read before ItemsSource is replaced and written back after it, so
                // what the user typed during the wait is kept.
                string text = ActionTypeSelector.Text;
                ActionTypeSelector.ItemsSource = result;
                ActionTypeSelector.Text = text;
                byu.Text = ((result.Count > 0) ? ResourceStrings.aac(-1623137378) : ResourceStrings.aac(-1623137429));
            }
            catch (Exception ex)
            {
                // Clearing the cached task lets the next call start a new load instead of awaiting
                // the failed one again.
                bxa = null;
                LogUtils.LogError(ResourceStrings.aac(-1623137339), ResourceStrings.aac(-1623137298), ex);
                if (generation == editorGeneration && PlaceholderGrid.Visibility == Visibility.Visible && IsLoaded)
                {
                    byu.Text = ResourceStrings.aac(-1623137787);
                }
            }
        }

        /// <summary>
        /// A plain mutable pair of integer fields.
        /// </summary>
        public struct Coordinate
        {
            public int X;

            public int Y;
        }
    }
}
