/*
 * Wraps one channel group of a VBB file for a WPF view. It shows a text summary of sample-time
 * checks and offers a command that reads channel values and reports their minimum and maximum. The
 * command takes either a single channel or a whole group wrapper. Channels being read are held in
 * a shared list, so the command stays disabled for them until the read ends. Each change to that
 * list is followed by CommandManager.InvalidateRequerySuggested, which makes WPF re-run
 * CanGetMinMax.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Racelogic.Core.Win;
using Racelogic.DataSource;
using static Racelogic.FileRoutines.RacelogicDataFile;
using static Racelogic.FileRoutines.RacelogicDataFile.VbbFile;

namespace VBB_Tester
{
    public class ExtendedChannelGroupDefinition : INotifyPropertyChanged
    {
        // A property, not a field, so the view can bind to it.
        public ChannelGroupDefinition ChannelGroup { get; }
        public readonly VbbFile VbbFile;
        /// <summary>
        /// Channels whose read is in progress. CanGetMinMax checks this list to block repeat
        /// requests, and both read paths add to it before awaiting.
        /// </summary>
        private List<ChannelInformationDefinition> MinMaxChannels = new List<ChannelInformationDefinition>();
        private bool IsBusy { get; set; } = false;

        string sampleInformation;

        public ExtendedChannelGroupDefinition(VbbFile vbb, ChannelGroupDefinition channelGroup)
        {
            // One command object serves both the single-channel and whole-group requests;
            // CanGetMinMax decides whether it is enabled for the given parameter.
            this.GetMinMax = new RacelogicCommand(this.ExecuteGetMinMax, this.CanGetMinMax);
            ChannelGroup = channelGroup;
            VbbFile = vbb;
        }

        public ICommand GetMinMax { get; private set; }

        public string SampleInformation
        {
            get => sampleInformation; private set
            {
                sampleInformation = value;
                RaisePropertyChanged("SampleInformation");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal void CheckSampleTimes()
        {
            try
            {
                // A null file name is passed, so no text file is written, and only the text part of
                // the returned result is kept for display.
                SampleInformation = MainWindow.CheckForTimeErrors(VbbFile, ChannelGroup, null).Item2;
            }
            catch
            {
                SampleInformation = $"Error checking {ChannelGroup.Id} sample rates.";
            }
        }

        /// <summary>
        /// A single channel is enabled only when the group has records and that channel is not
        /// being read. A group is enabled only when it has records and nothing at all is being
        /// read. Any other parameter gives false.
        /// </summary>
        private bool CanGetMinMax(object param)
        {
            if (!IsBusy)
            {
                if (param is ChannelInformationDefinition c)
                    return ChannelGroup.RecordCount > 0 && !MinMaxChannels.Contains(c);
                else if (param is ExtendedChannelGroupDefinition)
                    return ChannelGroup.RecordCount > 0 && MinMaxChannels.Count == 0;
            }
            return false;
        }

        /// <summary>
        /// A group wrapper parameter reads the channels of that wrapper's own group, which need not
        /// be this instance.
        /// </summary>
        private void ExecuteGetMinMax(object param)
        {
            if (param is ChannelInformationDefinition c)
            {
                GetChannelMinMax(c);
            }
            else if (param is ExtendedChannelGroupDefinition g)
            {
                GetChannelMinMax(g.ChannelGroup.Channels);
            }
        }

        /// <summary>
        /// Marks every requested channel busy, reads them in one call, then folds each sample's
        /// value list into min and max arrays indexed by the channel's position in the request
        /// list.
        /// </summary>
        private async void GetChannelMinMax(ChannelInformationDefinition[] channelInfo)
        {
            var channels = new List<ChannelDefinition>(channelInfo.Length);
            foreach (var item in channelInfo)
            {
                MinMaxChannels.Add(item);
                channels.Add(item.Channel);
            }
            CommandManager.InvalidateRequerySuggested();

            // Elapsed time is the difference in DateTime.Now ticks, converted back with
            // TimeSpan.FromTicks for display.
            var start = DateTime.Now.Ticks;
            List<(ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)> data;
            try
            {
                data = await VbbFile.GetChannelValueAsync(channels);
            }
            catch (Exception ex)
            {
                // The channels are released so their commands work again, and the error is shown
                // instead of being thrown out of this async void method.
                MinMaxChannels.Clear();
                CommandManager.InvalidateRequerySuggested();
                MessageBox.Show($"Error reading channel values.{Environment.NewLine}{ex.Message}");
                return;
            }
            // Seeding min with MaxValue and max with MinValue lets the first sample replace both.
            // For values 3, -1, 5 this gives min -1 and max 5. With no samples the seeds
            // themselves are reported.
            double[] min = new double[channels.Count];
            double[] max = new double[channels.Count];
            for (int i = 0; i < channels.Count; i++)
            {
                min[i] = double.MaxValue;
                max[i] = double.MinValue;
            }
            data.ForEach(d =>
            {
                d.samples.ForEach(i =>
                {
                    // Value j of each sample is matched to requested channel j, so the returned
                    // value lists must follow the request order.
                    for (int j = 0; j < i.rawValue.Count; j++)
                    {
                        if (i.rawValue[j] < min[j]) min[j] = i.rawValue[j];
                        if (i.rawValue[j] > max[j]) max[j] = i.rawValue[j];
                    }
                });
            });
            long end = DateTime.Now.Ticks;
            // Here the busy list is cleared before the result is shown, so the command is enabled
            // again while the message box is open.
            MinMaxChannels.Clear();
            CommandManager.InvalidateRequerySuggested();
            var sb = new StringBuilder()
                .AppendLine($"Records checked = {data.Sum(d => d.samples.Count)}")
                .AppendLine($"Time taken = {TimeSpan.FromTicks(end - start)}").AppendLine();
            for (int i = 0; i < channels.Count; i++)
            {
                sb.AppendLine($"{channels[i].Name} : Minimum = {min[i]}, Maximum = {max[i]}");
            }
            MessageBox.Show(sb.ToString());
        }

        /// <summary>
        /// Single-channel version of the read. It also prints each sample to the console.
        /// </summary>
        private async void GetChannelMinMax(ChannelInformationDefinition channelDef)
        {
            MinMaxChannels.Add(channelDef);
            CommandManager.InvalidateRequerySuggested();
            var start = DateTime.Now.Ticks;
            List<(ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)> data;
            try
            {
                data = await VbbFile.GetChannelValueAsync(new List<ChannelDefinition>() { channelDef.Channel });
            }
            catch (Exception ex)
            {
                // The channel is released so its command works again, and the error is shown
                // instead of being thrown out of this async void method.
                MinMaxChannels.Remove(channelDef);
                CommandManager.InvalidateRequerySuggested();
                MessageBox.Show($"Error reading {channelDef.Channel.Name}.{Environment.NewLine}{ex.Message}");
                return;
            }
            // Same seeding as the group version. With no samples, the message shows MaxValue and
            // MinValue.
            double min = double.MaxValue;
            double max = double.MinValue;
            data.ForEach(d =>
            {
                d.samples?.ForEach(i =>
                {
                    if (i.rawValue[0] < min) min = i.rawValue[0];
                    if (i.rawValue[0] > max) max = i.rawValue[0];
                    // Prints each sample's time in microseconds next to its first raw value.
                    Console.WriteLine($"{new TimeSeconds(i.time).ToString(TimeUnit.Microseconds)} : {i.rawValue[0]}");
                });
            });
            long end = DateTime.Now.Ticks;
            MessageBox.Show(
                new StringBuilder().AppendLine(channelDef.Channel.Name ?? "")
                .AppendLine($"Records checked = {data.Sum(d => d.samples.Count)}")
                .AppendLine($"Time taken = {TimeSpan.FromTicks(end - start)}")
                .AppendLine()
                .AppendLine($"Minimum = {min}")
                .AppendLine($"Maximum = {max}")
                .ToString());
            // MessageBox.Show blocks until the box is dismissed, so the channel stays disabled
            // while its result is on screen. It is released only afterwards.
            MinMaxChannels.Remove(channelDef);
            CommandManager.InvalidateRequerySuggested();
        }

        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
