/*
 * Loads VBB, RSF and VBO data files, shows their details, GNSS record-time checks, binary blocks
 * and per-channel minimum and maximum, and writes text reports beside the loaded file; it also
 * reads an EEPROM image from a unit on a serial port, and holds helpers that thin, filter, smooth
 * and simplify lists of local tangent plane points. The constructor builds every command with a
 * can-execute predicate, and most predicates read the shared flags IsBusy and
 * CheckingForTimeErrors, the MinMaxChannels list or the static FilesBeingSaved list. Load picks a
 * path by file extension: a VBB file is loaded on a worker, and ExtractFileDetails then publishes
 * VbbFile, runs CheckForTimeErrors on the GNSS group and checks every group's sample times.
 * Setters that can be reached from worker threads raise their change notification through the
 * dispatcher, and several also force a command requery so buttons follow the flags.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using Racelogic.Core;
using Racelogic.Core.Win;
using Racelogic.DataSource;
using Racelogic.FileRoutines;
using Racelogic.Geodetics;
using Racelogic.Utilities;
using Racelogic.VBox.Setup.Eeprom;
using GalaSoft.MvvmLight.Messaging;
using static Racelogic.FileRoutines.RacelogicDataFile;
using static Racelogic.FileRoutines.RacelogicSettingsFiles;
using VBox3iv3 = Racelogic.VBox.Setup.Eeprom.VBox3iv3;
using VB3iS = Racelogic.VBox.Setup.Eeprom.VB3iS;
using Racelogic.Maths;
using Racelogic.Comms.Serial;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using Geodetic = Racelogic.Geodetics.Geodetic;
using Point = Racelogic.Maths.Point;
using RacelogicCommand = Racelogic.Core.Win.RacelogicCommand;

namespace VBB_Tester
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		#region Test Stuff

		#region Line Smoothing Stuff (Not for public release)

		/// <summary>
		/// Writes two derived copies of a line beside fileName: one thinned so kept points are at
		/// least 2 apart in East/North, and one with outliers filtered out until none remain.
		/// Neither RemoveOutliers nor ThinToMinimumDistance changes its input list; each returns a
		/// new one, so the caller's list stays as it was.
		/// </summary>
		private void SaveExtraSmoothLineData(string fileName, Geodetic lineReference, List<LocalTangentPlane> newData)
		{
			// The thinned copy is made from the unfiltered points, so the two saved files are
			// independent of each other.
			var smoothData = ThinToMinimumDistance(newData, 2);

			VBoxConfigurationFiles.SaveDownSampledLane(lineReference, smoothData, Path.ChangeExtension(fileName, ".TwoMetres.VBC"));

			// Remove outlier points

			int length = 0;

			// length starts at 0, so the loop runs at least once for a non-empty list and not at
			// all for an empty one. Each pass compares the count before and after filtering and
			// stops on the first pass that removes nothing.
			while (length != newData.Count)
			{
				length = newData.Count;
				newData = RemoveOutliers(newData);
			}
			// Keep removing outliers until no items were removed
			VBoxConfigurationFiles.SaveDownSampledLane(lineReference, newData, Path.ChangeExtension(fileName, ".RemoveOutliers.VBC"));
		}

		/// <summary>
		/// Greedy thinning: each input point is measured against the last point kept, not against
		/// the previous input point, so short steps add up until they reach minimumDistance.
		/// Example with points at 0, 1, 2, 3 and 4.5 along a line and a minimum of 2: keep 0, skip
		/// 1, keep 2, skip 3, keep 4.5. The first point is always kept, so data must hold at least
		/// one point, because data[0] throws on an empty list.
		/// </summary>
		private static List<LocalTangentPlane> ThinToMinimumDistance(List<LocalTangentPlane> data, double minimumDistance)
		{
			int i = 1;
			var result = new List<LocalTangentPlane>();
			result.Add(data[0]);

			while (i < data.Count)
			{
				var current = result.Last();
				var next = data[i];

				// The test is >=, so a point exactly minimumDistance from the last kept point is
				// kept.
				if (current.Distance2DFrom(ref next) >= minimumDistance)
				{
					result.Add(data[i]);
				}
				i++;

			}

			return result;
		}
		
		/// <summary>
		/// Slides a window of Count / 100 points along the list, starting one window at every
		/// index, and in each window works out separate East and North outlier bounds from the
		/// window's own values. A point is dropped if any window containing it flagged it. The
		/// flags are carried beside the points so the result keeps the input order.
		/// </summary>
		private static List<LocalTangentPlane> RemoveOutliers(List<LocalTangentPlane> data)
		{
			var flaggedData = data.Select(d => (d, false)).ToList();

			int windowSize = flaggedData.Count / 100;
			for (int i = 0; i < flaggedData.Count; i++)
			{
				// Takes a full window unless fewer than windowSize points remain, in which case it
				// takes the rest. Example with 250 points and windowSize 2: at i = 249, 249 + 2 is
				// not below 250, so one point is taken.
				var next = flaggedData.Skip(i).Take((i + windowSize) < flaggedData.Count ? windowSize : flaggedData.Count - i).ToList();

				var eastBounds = GetOutlierBounds(next.Select(d => d.Item1.East).ToList());
				var northBounds = GetOutlierBounds(next.Select(d => d.Item1.North).ToList());

				// The first and last points of each window are never judged, so a window of fewer
				// than three points flags nothing. With fewer than 300 points windowSize is at
				// most 2 and nothing is removed; with 300 to 399 points only the middle point of
				// each three-point window can be flagged.
				for (int j = 1; j < next.Count - 1; j++)
				{
					if (IsOutlier(next[j].Item1.East, eastBounds) || IsOutlier(next[j].Item1.North, northBounds))
					{
						// i + j maps the window position back to the full list. A flag, once set,
						// is never cleared by a later window.
						flaggedData[i + j] = (flaggedData[i + j].Item1, true);
					}
				}
			}

			return flaggedData.Where(r => r.Item2 == false).Select(r => r.Item1).ToList();
		}

		/// <summary>
		/// Gets the upper and lower outlier limits (1.5 times the inter quartile range beyond the quartiles).
		/// </summary>
		/// <param name="values"></param>
		/// <returns></returns>
		internal static (double upper, double lower) GetOutlierBounds(List<double> values)
		{
			// The sorted sequence is lazy and enumerated three times. The lower half is every value
			// below the median and the upper half every value above it, so an even count, whose
			// median is often not in the list, still gives two halves. Example: 1,2,3,4,5,6,100
			// has median 4, halves 1,2,3 and 5,6,100 with medians 2 and 6, and IQR 4. The bounds
			// are 12 and -4, so 100 is an outlier.
			var sorted = values.OrderBy(d => d);
			double median = Statistics.Median(sorted);

			double lowerHalf = Statistics.Median(sorted.TakeWhile(d => d < median));
			double upperHalf = Statistics.Median(sorted.SkipWhile(d => d <= median));

			double interQuartileRange = upperHalf - lowerHalf;

			return (upperHalf + 1.5 * interQuartileRange, lowerHalf - 1.5 * interQuartileRange);
		}

		/// <summary>
		/// The comparisons are strict, so a value equal to a bound is kept. With bounds 12 and -4,
		/// the value 12 is not an outlier and 12.1 is.
		/// </summary>
		internal static bool IsOutlier(double value, (double upper, double lower) bounds) => value < bounds.lower || value > bounds.upper;

		/// <summary>
		/// Smooths North, East and Down independently with the same window level and then rebuilds
		/// the points. The rebuild reads each smoothed list at the input index, so WindowSmooth
		/// must return at least data.Count values for each list.
		/// </summary>
		private static List<LocalTangentPlane> Smooth(List<LocalTangentPlane> data, int smoothLevel)
		{
			//// Heavy smoothing

			var north = new List<double>();
			// The three component lists are filled in step, so index i of each list belongs to
			// input point i.
			var east = new List<double>();
			var down = new List<double>();

			foreach (var nextLtp in data)
			{
				north.Add(nextLtp.North);
				east.Add(nextLtp.East);
				down.Add(nextLtp.Down);
			}

			north = Maths.WindowSmooth(north, smoothLevel);
			east = Maths.WindowSmooth(east, smoothLevel);
			down = Maths.WindowSmooth(down, smoothLevel);

			var result = new List<LocalTangentPlane>();
			for (int i = 0; i < data.Count; i++)
			{
				result.Add(new LocalTangentPlane(north[i], east[i], down[i]));
			}

			return result;
		}

		/// <summary>
		/// Douglas-Peucker simplification in the East/North plane. It finds the interior point
		/// farthest from the segment joining the first and last points; if that point is farther
		/// than epsilon, it splits there and simplifies each half, and otherwise it keeps only the
		/// two ends. Example with (East, North) points (0,0), (1,0.1), (2,3), (3,0) and epsilon 1:
		/// (2,3) is 3 from the segment, so the list splits there. (1,0.1) is about 0.78 from the
		/// segment (0,0) to (2,3), so that half keeps only its ends. The result is (0,0), (2,3),
		/// (3,0).
		/// </summary>
		private List<LocalTangentPlane> DouglasPeucker(List<LocalTangentPlane> points, double epsilon)
		{
			// Find the point with the maximum distance
			double dmax = 0d;
			// index stays 0 and dmax stays 0 when there are no interior points. With two points or
			// fewer the else branch keeps the ends: one point stays one point, and an empty list
			// stays empty.
			int index = 0;
			int end = points.Count - 1;

			double d = 0d;
			for (int i = 1; i < end; i++)
			{
				d = PerpendicularDistance(points[i], points[0], points[end]);
				// The test is strict, so among equally distant points the first one found becomes
				// the split.
				if (d > dmax)
				{
					index = i;
					dmax = d;
				}
			}

			// If max distance is greater than epsilon, recursively simplify
			List<LocalTangentPlane> resultList = new List<LocalTangentPlane>();
			// A farthest point exactly epsilon away does not cause a split and is dropped.
			if (dmax > epsilon)
			{
				// Recursive call. Both halves hold the splitting point, and the first half's copy
				// of it is dropped when they are joined.
				var recResults1 = DouglasPeucker(points.Take(index + 1).ToList(), epsilon);

				// Skip(index).Take(end - index + 1) gives the points from the split index through
				// the last point.
				var recResults2 = DouglasPeucker(points.Skip(index).Take(end - index + 1).ToList(), epsilon);

				// Build the result list
				resultList.AddRange(recResults1.Take(recResults1.Count - 1));
				resultList.AddRange(recResults2);
			}
			else
			{
				// Every point between lies within epsilon of the line, so only the first and last
				// are kept.
				resultList = new List<LocalTangentPlane>(points.Where((p, i) => i == 0 || i == end));
			}

			return resultList;
		}

		/// <summary>
		/// Measures the distance to the segment between the two points, not to the infinite line
		/// through them, using East and North only; Down plays no part. The library call returns a
		/// squared distance, hence the square root.
		/// </summary>
		private double PerpendicularDistance(LocalTangentPlane point, LocalTangentPlane lineStart, LocalTangentPlane lineEnd)
		{
			return Math.Sqrt(Geometry.GetDistanceSquareBetweenPointAndLineSegment(new Point(point.East, point.North), new Point(lineStart.East, lineStart.North), new Point(lineEnd.East, lineEnd.North), false, out _));
		}


        #endregion

        #region Get/Set EEPROM

        /// <summary>
        /// The Selected Comport
        /// </summary>
        public AvailablePort SelectedPort { get; set; }

		/// <summary>
		/// The Com Port.
		/// </summary>
		public ComPort Port { get; set; } = new ComPort("");

		/// <summary>
		/// Boolean value indicating if a EEPROM can currently be retrieved
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		private bool CanGetEeprom(object param) => !IsBusy && Port.IsOpen;

        /// <summary>
        /// Determines if port can be opened or closed.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private bool CanOpenClosePort(object param)
        {
            // An open port can always be closed. A closed port can be opened only when a port is
            // selected and reports itself available, and no selection gives false.
            if (Port.IsOpen) return true;
            else return SelectedPort?.IsAvailable ?? false;
		}

		/// <summary>
		/// Runs the command to get eeprom from the unit
		/// </summary>
		/// <param name="param"></param>
		private void ExecuteGetEeprom(object param)
		{
			// IsBusy is set on the UI thread before the task starts, so the commands disable at
			// once; the worker clears it again.
			IsBusy = true;

            Task.Factory.StartNew(() =>
            {
                // The unit is put into quiet mode before detection and download, and the download
                // branch takes it out of quiet mode once the bytes are read.
                if (Port.SetQuiet_StandardProtocol(true, false, true))
				{
					var unitInfo = new UnitInformation();
					if (Port.GetProtocolType(unitInfo) == ProtocolTypes.NMEA)
					{
                        // Only the three unit kinds recognised below are read; any other detected
                        // unit gets the "not supported" message.
                        if (IsVBox3iV3(unitInfo) || IsVboxAdas(unitInfo) || IsVB3iS(unitInfo))
						{
							// The downloaded bytes are copied into an array before quiet mode is
							// left, so the dialog decodes its own copy.
							byte[] data = Port.DownloadFromUnit_StandardProtocol(0, 8192).ToArray();
							Port.SetQuiet_StandardProtocol(false);
							// Dispatcher.Invoke waits until the modal dialog is closed, so IsBusy
							// is cleared before the dialog opens, and it is cleared once more
							// after the branches.
							IsBusy = false;
							Application.Current.Dispatcher.Invoke(() =>
							{

								// A VB3i S image is decoded with its own EEPROM layout, while
								// VBox3i v3 and VBOX ADAS images share the other layout; the text
								// shown is the decoded structure's string form.
								if(IsVB3iS(unitInfo))
								{
									new TextWindow(null, $"{GetUnitDescription(unitInfo)}:{Environment.NewLine}{Environment.NewLine}{(VB3iS.EepromDefinition)StructureFunctions.Create(data, typeof(VB3iS.EepromDefinition))}").ShowDialog();
								}
								else
                                    new TextWindow(null, $"{GetUnitDescription(unitInfo)}:{Environment.NewLine}{Environment.NewLine}{(VBox3iv3.EepromDefinition)StructureFunctions.Create(data, typeof(VBox3iv3.EepromDefinition))}").ShowDialog();
							});
						}
						else
							MessageBox.Show($"Connected unit is not supported.{Environment.NewLine}Only VB3OX ADAS, VBox3i v3 and VB3i S units are supported");

					}
					else MessageBox.Show("Failed to detect unit.  Please try again.");
				}
				else MessageBox.Show("Set Quiet failed.  Please try again.");

				// Every branch, success or failure, reaches this reset.
				IsBusy = false;
			});
		}

		/// <summary>
		/// Gets a description for the unit type.
		/// </summary>
		/// <param name="unitInfo"></param>
		/// <returns></returns>
		private string GetUnitDescription(UnitInformation unitInfo)
		{
			// The final else names any unit that is neither of the first two as VB3iS; its only
			// caller calls it after checking that the unit is one of the three supported kinds.
			var sb = new StringBuilder();
			if (IsVBox3iV3(unitInfo))
				sb.Append("VBox3i v3");
			else if (IsVboxAdas(unitInfo))
				sb.Append("VBOX ADAS");
            else
                sb.Append("VB3iS");

            sb.Append($" : S/N {unitInfo.SerialNumber}");
			return sb.ToString();
		}

        /// <summary>
        /// Determines if the <paramref name="unitInfo"/> is from a VBox3iv3.
        /// </summary>
        /// <param name="unitInfo"></param>
        /// <returns></returns>
        private bool IsVBox3iV3(UnitInformation unitInfo)
		{
			// The three unit checks share the same unit type and differ only in the sub-type
			// letters, so at most one of them is true for a given unit.
			return unitInfo.UnitType == 0x3C && (unitInfo.SubType == 'a' || unitInfo.SubType == 'b' ||unitInfo.SubType == 'c');
		}

		/// <summary>
		/// Determines if the <paramref name="unitInfo"/> is from a VBOX ADAS.
		/// </summary>
		/// <param name="unitInfo"></param>
		/// <returns></returns>
		private bool IsVboxAdas(UnitInformation unitInfo)
		{
			return unitInfo.UnitType == 0x3C && (unitInfo.SubType == 'd' || unitInfo.SubType == 'e');
		}

		/// <summary>
		/// Determines if the <paramref name="unitInfo"/> is from a VB3i S.
		/// </summary>
		/// <param name="unitInfo"></param>
		/// <returns></returns>
		private bool IsVB3iS(UnitInformation unitInfo)
		{
			return unitInfo.UnitType == 0x3C && (unitInfo.SubType == 's' || unitInfo.SubType == 'S');
		}
		/// <summary>
		/// Runs the command to open / close the comport
		/// </summary>
		/// <param name="param"></param>
		private void ExecuteOpenClosePort(object param)
		{
			// Opening uses SelectedPort.Name, which relies on CanOpenClosePort having confirmed a
			// selection. The open or close runs on a worker, and IsBusy is cleared through the
			// dispatcher when it finishes.
			IsBusy = true;
			Task.Factory.StartNew(() =>
			{
				if (Port.IsOpen) Port.Close();

                else Port.Open(SelectedPort.Name);
				Application.Current.Dispatcher.Invoke(() =>
				{
					IsBusy = false;
				});
			});
		}

		/// <summary>
		/// The Get Eeprom Command.
		/// </summary>
		public ICommand GetEeprom { get; private set; }

		/// <summary>
		/// The Open / Close Port command
		/// </summary>
		public ICommand OpenClosePort { get; private set; }
		#endregion

		#endregion


		private string fileDetails;
		private System.Exception loadException;
		private bool isOffline = true;
		private string channels = null;
		private string gnssTimeErrorDetails;
		private string gnssTimeErrors = null;
		private bool hasGnssTimeErrors = false;
		private bool checkingForTimeErrors = false;
		private List<ExtendedChannelGroupDefinition> extendedChannelGroups = null;
		private VbbFile vbbFile = null;
		/// <summary>
		/// Reference point read from the loaded file's EEPROM block; lane data is converted and
		/// saved relative to it. It is cleared whenever VbbFile is set to null.
		/// </summary>
		private Racelogic.DataSource.Geodetic lineReference = null;
		/// <summary>
		/// Set by ExtractFileDetails, and used to build the names of every text, VBC and CSV file
		/// saved beside the data file.
		/// </summary>
		string FileName { get; set; } = null;
		public string Channels
		{
			get => channels;
			private set
			{
				channels = value;
				// Channels is set from the load callback, which runs under Task.Run, so the
				// notification is raised through the dispatcher.
				Application.Current.Dispatcher.Invoke(() => RaisePropertyChanged("Channels"));
			}
		}

		/// <summary>
		/// CanLoadFile, CanSaveSampleTime and CanSaveRecordsInOrder all read this flag, so each
		/// change also forces a requery.
		/// </summary>
		public bool CheckingForTimeErrors
		{
			get => checkingForTimeErrors;

			private set
			{
				checkingForTimeErrors = value;
				Application.Current.Dispatcher.Invoke(() =>
				{
					RaisePropertyChanged("CheckingForTimeErrors");
					CommandManager.InvalidateRequerySuggested();
				});
			}
		}

		public List<ExtendedChannelGroupDefinition> ExtendedChannelGroups
		{
			get => extendedChannelGroups;
			private set
			{
				extendedChannelGroups = value;
				RaisePropertyChanged("ExtendedChannelGroups");

			}
		}

		public bool IsOffline
		{
			get => isOffline;
			set
			{
				isOffline = value;
				RaisePropertyChanged("IsOffline");
			}
		}

		public System.Exception LoadException
		{
			get => loadException;
			private set
			{
				loadException = value;
				RaisePropertyChanged("LoadException");
			}
		}

		#region IsBusy

		private bool isBusy = false;

		/// <summary>
		/// Each change resets PercentageComplete to 0, so the progress bar restarts both when work
		/// starts and when it ends. The requery matters because most of the can-execute checks read
		/// IsBusy.
		/// </summary>
		public bool IsBusy
		{
			get => isBusy;
			set
			{
				isBusy = value;
				PercentageComplete = 0;
				Application.Current.Dispatcher.Invoke(() =>
				{
					RaisePropertyChanged("IsBusy");
					CommandManager.InvalidateRequerySuggested();
				});
			}
		}

		#endregion

		#region Commands

		public ICommand GetBinaryData { get; private set; }

		public ICommand LoadFile { get; private set; }

		public ICommand SaveRecordsInOrder { get; private set; }

		public ICommand SaveSampleTime { get; private set; }

		public ICommand GetMinMax { get; private set; }
		#endregion

		#region PercentageComplete

		/// <summary>
		/// Channels whose minimum and maximum are being computed. A channel in the list cannot be
		/// started again, and a group scan starts only when the list is empty. The list is changed
		/// only by the min/max methods, which are started from commands and resume on the UI thread
		/// after their awaits.
		/// </summary>
		List<Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition> MinMaxChannels = new List<Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition>();

		private int percentageComplete = 0;

		/// <summary>
		/// Set from progress events and worker threads, so the notification goes through the
		/// dispatcher.
		/// </summary>
		public int PercentageComplete
		{
			get => percentageComplete;
			set
			{
				percentageComplete = value;
				Application.Current.Dispatcher.Invoke(() =>
				{
					RaisePropertyChanged("PercentageComplete");
				});
			}
		}
		#endregion

		public string FileDetails
		{
			get => fileDetails;
			private set
			{
				fileDetails = value;
				RaisePropertyChanged("FileDetails");
			}
		}

		public string GnssTimeErrors
		{
			get => gnssTimeErrors;
			private set
			{
				gnssTimeErrors = value;
				RaisePropertyChanged("GnssTimeErrors");
			}
		}

		public string GnssTimeErrorDetails
		{
			get => gnssTimeErrorDetails;
			private set
			{
				gnssTimeErrorDetails = value;
				RaisePropertyChanged("GnssTimeErrorDetails");
			}
		}

		public bool HasGnssTimeErrors
		{
			get => hasGnssTimeErrors;
			private set
			{
				hasGnssTimeErrors = value;
				RaisePropertyChanged("HasGnssTimeErrors");
			}
		}

		public VbbFile VbbFile
		{
			get => vbbFile;
			private set
			{
				vbbFile = value;
				RaisePropertyChanged("VbbFile");
				// Setting a non-null file changes nothing else here; ExtractFileDetails fills the
				// related properties afterwards.
				if (value == null)
				{
					FileDetails = null;
					FileName = null;
					GnssTimeErrors = null;
					HasGnssTimeErrors = false;
					ExtendedChannelGroups = null;
					LoadException = null;
					lineReference = null;
				}
			}
		}

		/// <summary>
		/// Event that occurs when a public property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Static, and read and written on the UI thread only: the sample-time save, which runs on a
		/// worker thread, changes it through the dispatcher.
		/// </summary>
		static List<string> FilesBeingSaved = new List<string>();

		#region Constructor

		public MainWindow()
		{
			// The commands are created before InitializeComponent because their properties raise
			// no change notification, so any binding that reads them while the XAML loads already
			// finds them.
			LoadFile = new RacelogicCommand(ExecuteLoadFile, CanLoadFile);
			SaveRecordsInOrder = new RacelogicCommand(ExecuteSaveRecordsInOrder, CanSaveRecordsInOrder);
			SaveSampleTime = new RacelogicCommand(ExecuteSaveSampleTime, CanSaveSampleTime);
			GetMinMax = new RacelogicCommand(ExecuteGetMinMax, CanGetMinMax);
			GetBinaryData = new RacelogicCommand(ExecuteGetBinaryData, CanGetBinaryData);
            OpenClosePort = new RacelogicCommand(ExecuteOpenClosePort, CanOpenClosePort);
            GetEeprom = new RacelogicCommand(ExecuteGetEeprom, CanGetEeprom);

            // Progress reported by the file routines drives the progress bar, including during VBO
            // loads.
            Racelogic.FileRoutines.Events.ProgressChanged += VBO_ProgressChanged;

			// Dropped file names arrive as string messages tagged with the FileDrop token.
			Messenger.Default.Register<string>(this, MessageToken.FileDrop, OnFileDrop);

			InitializeComponent();

			var versionAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
			if (versionAttribute.Length > 0)
			{
				var version = new Version(((AssemblyFileVersionAttribute)versionAttribute[0]).Version);

				Title = $"VBB Tester  {version.Major}.{version.Minor}.{version.Build}";
			}
			else Title = $"VBB Tester";
		}

		/// <summary>
		/// Removes the two handlers that the constructor added.
		/// </summary>
		~MainWindow()
		{
			Racelogic.FileRoutines.Events.ProgressChanged -= VBO_ProgressChanged;
			Messenger.Default.Unregister<string>(this, MessageToken.FileDrop, OnFileDrop);
		}

		/// <summary>
		/// Uses the same check as the load command, so a file dropped during a load or time check
		/// is ignored.
		/// </summary>
		private void OnFileDrop(string filename)
		{
			if(CanLoadFile(null))
				Load(filename);
		}
		#endregion

		#region Delegates

		/// <summary>
		/// Builds a summary of the channels grouped by group id. Each id is cast to RecordId for
		/// display, and an id with no enum name prints as its number.
		/// </summary>
		private void AvailableChannelsUpdated(List<VbbFile.ChannelDefinition> channels)
		{
			var sb = new StringBuilder().AppendLine($"AVAILABLE CHANNELS UPDATED : Channels count = {channels.Count}");

			foreach (var channelGroup in channels.GroupBy(c => c.GroupId))
			{
				sb.AppendLine($"Group ID : {(VbbFile.RecordId)channelGroup.Key} - {channelGroup.Count()} channels");
			}


			Channels = sb.ToString();
		}

		/// <summary>
		/// Only a block belonging to the loaded file passes, so a block from an earlier file fails
		/// Contains; with no file loaded, the ?. comparison gives false.
		/// </summary>
		private bool CanGetBinaryData(object param) => param is VbbFile.BinaryDataBlock binaryBlock && VbbFile?.BinaryDataBlocks.Contains(binaryBlock) == true;

		/// <summary>
		/// A single channel can start while another scan runs, as long as that channel is not
		/// already being scanned. Group scans need records in the group and no scan running at all.
		/// </summary>
		private bool CanGetMinMax(object param)
		{
			if (!IsBusy)
			{
				if (param is Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition channel) return !MinMaxChannels.Contains(channel);
				if (param is ExtendedChannelGroupDefinition xtd) return xtd.ChannelGroup.RecordCount > 0 && MinMaxChannels.Count == 0;
				if (param is Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelGroupDefinition group) return group.RecordCount > 0 && MinMaxChannels.Count == 0;

			}
			return false;
		}

		/// <summary>
		/// Can Load File
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		private bool CanLoadFile(object param) => !IsBusy && !CheckingForTimeErrors;

		/// <summary>
		/// Saving needs a group with that id holding records, a file name, a target file not
		/// already being written, and neither a load nor a time check running. The target name
		/// comes from GetSampleTimeFileName, so it matches the name CheckForTimeErrors adds to
		/// FilesBeingSaved.
		/// </summary>
		private bool CanSaveSampleTime(object param) => param is Racelogic.FileRoutines.RacelogicDataFile.VbbFile.RecordId id && VbbFile?.ChannelGroups.Any(cg => cg.Id == (int)id) == true && VbbFile.ChannelGroups.First(cg => cg.Id == (int)id).RecordCount > 0 && !string.IsNullOrWhiteSpace(FileName) && !FilesBeingSaved.Contains(GetSampleTimeFileName(FileName, id)) && !IsBusy && !CheckingForTimeErrors;

		/// <summary>
		/// Needs a loaded file and its name, because the output name is derived from FileName.
		/// </summary>
		private bool CanSaveRecordsInOrder(object param) => VbbFile != null && !string.IsNullOrWhiteSpace(FileName) && !IsBusy && !CheckingForTimeErrors;

		/// <summary>
		/// Loads the selected data file
		/// </summary>
		/// <param name="param"></param>
		private async void ExecuteLoadFile(object param)
		{
			// The first filter entry combines all three supported extensions.
			var ofd = new OpenFileDialog()
			{
				Filter = "Data File (*.VBB *.RSF *.VBO )|*.VBB;*.RSF;*.VBO|VBB File (*.VBB)|*.VBB|Settings File (*.RSF)|*.RSF|VBO File (*.VBO)|*.VBO"
			};

			// ShowDialog returns a nullable bool, and it is true only when a file was chosen.
			if (ofd.ShowDialog().Value)
			{
				Load(ofd.FileName);
			}
		}

		/// <summary>
		/// The extension is compared in upper case, so ".vbb" also matches, and a name without an
		/// extension falls to the default message. VBB loads on a worker, RSF loads on the UI
		/// thread, and VBO sets IsBusy and leaves clearing it to OnVboLoadComplete.
		/// </summary>
		private async void Load(string filename)
		{
			switch (Path.GetExtension(filename).ToUpper())
			{
				case ".VBB":

					// LoadVbbFile is async void, so the awaited task ends when it first yields,
					// and the rest of the load carries on by itself.
					await Task.Run(() => LoadVbbFile(filename));
					break;

				case ".RSF":
					LoadRsfFile(filename);
					break;

				case ".VBO":
					IsBusy = true;

					RacelogicDataFile.Load(filename, OnVboLoadComplete);
					break;

				default:
					MessageBox.Show("File type not supported");
					break;
			}
		}

		private void VBO_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			PercentageComplete = e.ProgressPercentage;
		}

		/// <summary>
		/// Reads four GPS channels and keeps only samples whose first value is at least 4. The
		/// first such sample becomes the reference and, converted against itself, the first point;
		/// each later one replaces the last point. The first two values are divided by 60 before
		/// being used as degrees. Example with three qualifying samples: the file holds the first
		/// and the third.
		/// </summary>
		private async void SaveFirstAndLastPointsAsVbcFile(string filename)
		{
			Geodetic? theReference = null;

			LocalTangentPlane? firstLtp = null;

			LocalTangentPlane? lastLtp = null;

			var data = await VbbFile.GetChannelValueAsync(new List<VbbFile.ChannelDefinition>() {
					VbbFile.GpsGroup.Channels.First(c => c.Channel.Id == 0x100).Channel,
					VbbFile.GpsGroup.Channels.First(c => c.Channel.Id == 0x102).Channel,
					VbbFile.GpsGroup.Channels.First(c => c.Channel.Id == 0x103).Channel,
					VbbFile.GpsGroup.Channels.First(c => c.Channel.Id == 0x106).Channel
				});


			data.ForEach(d =>
			{
				d.samples?.ForEach(i =>
				{
					if (i.rawValue[0] >= 4)
					{
						if (!theReference.HasValue)
						{
							theReference = Geodetic.FromDegrees(i.rawValue[1] / 60d, i.rawValue[2] / 60d, i.rawValue[3]);
							var reference = theReference.Value;
							firstLtp = theReference.Value.ToNed(ref reference);
						}
						else
						{
							var ltp = Geodetic.FromDegrees(i.rawValue[1] / 60d, i.rawValue[2] / 60d, i.rawValue[3]);
							var reference = theReference.Value;
							lastLtp = ltp.ToNed(ref reference);
						}
					}
				});
			});

			// A VBC is saved only when at least two samples qualified; with one or none, nothing
			// is written.
			if(lastLtp.HasValue)
			{
				VBoxConfigurationFiles.SaveDownSampledLane(theReference.Value, new List<LocalTangentPlane>() { firstLtp.Value, lastLtp.Value }, Path.ChangeExtension(filename, ".VBC"));
			}
		}

		/// <summary>
		/// Shows the value with two decimals, so 12.5 appears as "12.50 %".
		/// </summary>
		private void SavePercentChanged(double percent)
		{
			MessageBox.Show(percent.ToString("0.00") + " %");
		}
		private async void LoadVbbFile(string filename)
		{
			IsBusy = true;
			// Clearing the file also clears the file name, GNSS results, groups, load error and
			// cached line reference. The new file is loaded into tmp, so VbbFile stays null until
			// loading succeeds. The previous file is disposed first, as the RSF path does.
			VbbFile?.Dispose();
			VbbFile = null;
			Channels = null;
			var tmp = new VbbFile();

			try
			{

				// The progress callback drives PercentageComplete, and the channel callback fills
				// Channels as groups are found.
				await tmp.LoadAsync(filename, OnPercentageLoadChanged, AvailableChannelsUpdated);

				// ExtractFileDetails takes over from here: it clears IsBusy, sets VbbFile and runs
				// the time checks.
				ExtractFileDetails(tmp, filename);

			}
			catch (Exception ex)
			{
				// On failure the partly loaded object is disposed and the error is published
				// through LoadException, while VbbFile stays null.
				tmp.Dispose();
				IsBusy = false;
				LoadException = ex;
				return;
			}
		}

		private void LoadRsfFile(string filename)
		{
			// Both values are filled by the Load call through ref.
			byte[] data = null;
			List<(RsfExtraData, object)> list = null;
			// The unit type and the two sub-type letters are the same values that IsVB3iS accepts,
			// so only VB3i S settings files load.
			if (RacelogicSettingsFiles.Load(filename, 0x3C, new List<byte> { (byte)'S', (byte)'s' }, new Version(0, 0, 0), null, ref data, ref list, out string message, out bool cancelled))
			{
				// A loaded VBB file is disposed and cleared first, so the window no longer shows
				// it next to the RSF result.
				VbbFile?.Dispose();
				VbbFile = null;
				// The dialog is given a save name of the settings file name with ".EEPROM.TXT" in
				// place of its extension.
				new TextWindow(Path.ChangeExtension(filename, ".EEPROM.TXT"), $"EEPROM:{Environment.NewLine}{Environment.NewLine}{(VB3iS.EepromDefinition)StructureFunctions.Create(data, typeof(VB3iS.EepromDefinition))}").ShowDialog();
			}
			else if (cancelled) MessageBox.Show("Load aborted by user");
			else
			{
				// For a wrong-unit message, only the lines beginning "File is for" are shown,
				// under a heading. For example, a message with the lines "File is not for this
				// unit" and "File is for X" shows the heading, a blank line and "File is for X".
				if (message.Contains("File is not for this unit"))
				{
					var sb = new StringBuilder(".RSF support is only for VB3i S").AppendLine();

					var sections = message.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

					foreach (var s in sections.Where(l => l.StartsWith("File is for")))
					{
						sb.AppendLine();
						sb.AppendLine(s);
					}

					MessageBox.Show(sb.ToString());
				}
				else MessageBox.Show(message);
			}
		}
		/// <summary>
		/// For each extra section whose name contains "EEPROM" and which has lines, the section
		/// text is turned back into bytes and shown decoded as a VB3i S EEPROM.
		/// </summary>
		private void OnVboLoadComplete(Racelogic.FileRoutines.RacelogicDataFile.LoadCompleteEventArgs obj)
		{
			if (CheckVboDataIsAcceptable(out string error, obj))
			{
				foreach (var s in obj.ParsedData.Details.ExtraSections.Where(s => s.Name.Contains("EEPROM") && s.Lines.Count > 0))
				{
					// 8192 is only the starting capacity; the list grows with the section's data.
					var data = new List<byte>(8192);
					string[] bytes;

					foreach (var line in s.Lines)
					{
						// Each space-separated token is parsed as one hexadecimal byte, so the
						// line "0A FF 10" adds 10, 255 and 16.
						bytes = line.FastSplit(' ', StringSplitOptions.RemoveEmptyEntries);

						foreach (var b in bytes)
						{
							data.Add(byte.Parse(b, NumberStyles.HexNumber));
						}
					}

					// Cleared before the modal window opens; the reset after the loop covers the
					// error path and files with no matching section.
					IsBusy = false;

					new TextWindow(Path.ChangeExtension(obj.ParsedData.Details.TheFile.FullName, ".EEPROM.TXT"), $"EEPROM:{Environment.NewLine}{Environment.NewLine}{(VB3iS.EepromDefinition)StructureFunctions.Create(data.ToArray(), typeof(VB3iS.EepromDefinition))}").ShowDialog();
				}
			}
			else MessageBox.Show(error);

			IsBusy = false;
		}

		#region Vbb Info

		/// <summary>
		/// Gets a percentage and updates the application with that value to show loading progress
		/// </summary>
		/// <param name="percent"></param>
		private void OnPercentageLoadChanged(double percent) => PercentageComplete = Convert.ToInt32(percent);

		/// <summary>
		/// Gets the information from a block and shows it in a window
		/// </summary>
		/// <param name="param"></param>
		private void ExecuteGetBinaryData(object param)
		{
			// The check is repeated, so a call with a block from another file, or with a non-block
			// parameter, does nothing.
			if (CanGetBinaryData(param))
			{
				var binaryBlock = (VbbFile.BinaryDataBlock)param;
				var binary = VbbFile.GetBinaryBlockData(binaryBlock);
				// The block type's enum name goes into the save name: for run.vbb and an EEPROM
				// block the name is run.Eeprom.TXT.
				string saveFileName = Path.ChangeExtension(FileName, $".{binary.Item1}.TXT");

				VBox3iv3.EepromDefinition eeprom;

				switch (binary.Item1)
				{
					case VbbFile.BinaryDataBlock.BinaryDataBlockType.Eeprom:
						// EEPROM blocks are decoded only for this unit type; for any other unit
						// this case shows nothing. Decoding also caches the ADAS reference for
						// later line blocks.
						if (VbbFile.Details.UnitInformation.UnitType == 0x3C)
						{

							eeprom = (VBox3iv3.EepromDefinition)StructureFunctions.Create(binary.Item2, typeof(VBox3iv3.EepromDefinition));
							lineReference = (Racelogic.DataSource.Geodetic)eeprom.AdasSettings.Reference.ToGeodetic();
							new TextWindow(saveFileName, $"{binaryBlock.Name}:{Environment.NewLine}{Environment.NewLine}{eeprom}").ShowDialog();
						}
						break;

					case VbbFile.BinaryDataBlock.BinaryDataBlockType.CompactText:
					case VbbFile.BinaryDataBlock.BinaryDataBlockType.Unknown:
						// Compact-text and unknown blocks are shown as a hex dump under the block
						// name.
						new TextWindow(saveFileName, new StringBuilder().AppendLine(binaryBlock.Name ?? "").AppendLine().Append(FormatBinaryData(binaryBlock, binary)).ToString()).ShowDialog();
						break;

					case VbbFile.BinaryDataBlock.BinaryDataBlockType.Adas_Line:
						// If no EEPROM block has been opened yet, the first EEPROM block in the
						// file supplies the reference; the loop stops after that one.
						if (lineReference == null)
						{

							// Look for the EEPROM 
							foreach (var block in VbbFile.BinaryDataBlocks.Where(b => b.BlockType == VbbFile.BinaryDataBlock.BinaryDataBlockType.Eeprom))
							{
								eeprom = (VBox3iv3.EepromDefinition)StructureFunctions.Create(VbbFile.GetBinaryBlockData(block).Item2, typeof(VBox3iv3.EepromDefinition));
								lineReference = (Racelogic.DataSource.Geodetic)eeprom.AdasSettings.Reference.ToGeodetic();
								break;
							}
						}
						// GetLine turns the block bytes into a header and a lane relative to the
						// reference, with three outcomes: invalid data, valid data with no points,
						// and a lane with points.
						var (success, (header, lane)) = AdasLine.GetLine((Geodetic)lineReference, binary.Item2);
						if (success)
						{
							if (lane != null)
							{
								if (MessageBox.Show(new StringBuilder()
									.AppendLine($"{header} : contains {lane.NewData.Count} points.")
									.AppendLine()
									.AppendLine("Do you want to save as .VBC / .CSV file?")
									.ToString(), binaryBlock.Name ?? "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
								{
									var sfd = new SaveFileDialog
									{
										Filter = Racelogic.FileRoutines.Resources.VbcFilter + " | " + Racelogic.FileRoutines.Resources.CsvFilter,
										AddExtension = false
									};


									sfd.FileName = Path.GetFileNameWithoutExtension(FileName) + " " + binaryBlock.Name?.Replace("#", "");
									if (sfd.ShowDialog().Value)
									{
										// The format follows the extension typed or chosen,
										// compared without case, and any extension other than .csv
										// saves a VBC.
										if (string.Equals(Path.GetExtension(sfd.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
										{
											// Save CSV

											using (TextWriter writer = new StreamWriter(sfd.FileName))
											{
												// Generate heading
												var headings = new List<double>(lane.NewData.Count);
												// The first point has no previous point, so its
												// heading is 0; each later heading is the angle from
												// the previous point to this one in East/North.
												headings.Add(0);
												for (int i = 1; i < lane.NewData.Count; i++)
												{
													headings.Add(Maths.CalculateAngle(lane.NewData[i - 1].East, lane.NewData[i - 1].North, lane.NewData[i].East, lane.NewData[i].North));
												}
												// The curvature column appears only when the lane
												// has curvature values.
												writer.WriteLine("North,East,Down,Heading" + (lane.Curvature?.Count > 0 ? ",Curvature" : ""));
												for (int i = 0; i < lane.NewData.Count; i++)
												{
													// Rows past the end of the curvature list, or every
													// row when it is null, get no curvature value,
													// because the comparison with a null count is false.
													writer.WriteLine(string.Format("{0},{1},{2},{3}{4}",
														lane.NewData[i].North, lane.NewData[i].East, lane.NewData[i].Down, headings[i], i < lane.Curvature?.Count ? $",{lane.Curvature[i]}" : ""));
												}
											}
										}
										else
										{
											VBoxConfigurationFiles.SaveDownSampledLane((Geodetic)lineReference, lane.NewData, sfd.FileName);
										}
										MessageBox.Show("Saved" + Environment.NewLine + sfd.FileName);
									}
								}
							}
							else
							{
								ShowBinaryDataWindow((string.IsNullOrWhiteSpace(header) ? "" : header + " : ") + " Data does not contain any points.", binaryBlock, binary);
							}
						}
						else
						{
							ShowBinaryDataWindow("Data is not valid.", binaryBlock, binary);
						}
						break;

					default:
						MessageBox.Show($"Unhandled block type : {binary.Item1}");
						break;
				}
			}
		}

		/// <summary>
		/// Dispatches on the parameter type: a single channel, or all channels of an extended or
		/// plain group.
		/// </summary>
		private void ExecuteGetMinMax(object param)
		{
			if (param is Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition channel)
			{
				GetChannelMinMax(channel);
			}
			else if (param is ExtendedChannelGroupDefinition xtd)
			{
				GetChannelMinMax(xtd.ChannelGroup.Channels);
			}
			else if (param is Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelGroupDefinition group)
			{
				GetChannelMinMax(group.Channels);
			}

		}

		/// <summary>
		/// Every channel is added to MinMaxChannels before reading, and the requery disables group
		/// scans and repeat scans of these channels until the results are in.
		/// </summary>
		private async void GetChannelMinMax(Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition[] channelInfo)
		{
			var channels = new List<VbbFile.ChannelDefinition>(channelInfo.Length);

			foreach (var item in channelInfo)
			{
				MinMaxChannels.Add(item);
				channels.Add(item.Channel);
			}
			CommandManager.InvalidateRequerySuggested();


			long start = DateTime.Now.Ticks;

			// Each entry pairs a group with its samples, and each sample's raw values are read in
			// the order of the requested channels.
			List<(VbbFile.ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)> data;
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

			// Position j of each sample's raw values is taken as the j-th requested channel. The
			// arrays start at MaxValue and MinValue, so a channel with no samples reports those
			// values. Example with samples [3, 7] and [5, 2]: the minimums are 3 and 2 and the
			// maximums are 5 and 7.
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
					for (int j = 0; j < i.rawValue.Count; j++)
					{
						if (i.rawValue[j] < min[j]) min[j] = i.rawValue[j];
						if (i.rawValue[j] > max[j]) max[j] = i.rawValue[j];
					}
				});

			});

			// The elapsed time is measured from DateTime.Now ticks and shown as a TimeSpan.
			long end = DateTime.Now.Ticks;
			// All channels are released together, which re-enables their commands.
			MinMaxChannels.Clear();
			CommandManager.InvalidateRequerySuggested();
			var sb = new StringBuilder()
				.AppendLine($"Records checked = {data.Sum(d => d.samples.Count)}")
				.AppendLine($"Time taken = {TimeSpan.FromTicks(end - start)}")
				.AppendLine();

			for (int i = 0; i < channels.Count; i++)
			{
				sb.AppendLine($"{channels[i].Name} : Minimum = {min[i]}, Maximum = {max[i]}");
			}
			MessageBox.Show(sb.ToString());
		}

		/// <summary>
		/// Same as the group version but for one channel, whose value is always at raw index 0.
		/// </summary>
		private async void GetChannelMinMax(Racelogic.FileRoutines.RacelogicDataFile.VbbFile.ChannelInformationDefinition channelDef)
		{
			MinMaxChannels.Add(channelDef);
			CommandManager.InvalidateRequerySuggested();


			long start = DateTime.Now.Ticks;

			List<(VbbFile.ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)> data;
			try
			{
				data = await VbbFile.GetChannelValueAsync(new List<VbbFile.ChannelDefinition>() { channelDef.Channel});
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

			double min = double.MaxValue;
			double max = double.MinValue;
			data.ForEach(d =>
			{
				d.samples.ForEach(i =>
				{
					if (i.rawValue[0] < min) min = i.rawValue[0];
					if (i.rawValue[0] > max) max = i.rawValue[0];

				});

			});

			long end = DateTime.Now.Ticks;
			// Only this channel is removed, so other scans still running keep their entries.
			MinMaxChannels.Remove(channelDef);
			CommandManager.InvalidateRequerySuggested();
			var sb = new StringBuilder()
				.AppendLine(channelDef.Channel.Name ?? "")
				.AppendLine($"Records checked = {data.Sum(d => d.samples.Count)}")
				.AppendLine($"Time taken = {TimeSpan.FromTicks(end - start)}")
				.AppendLine()
				.AppendLine($"Minimum = {min}")
				.AppendLine($"Maximum = {max}");

			MessageBox.Show(sb.ToString());
		}

		/// <summary>
		/// Gets the sample times of a channel group and saves it to a .TXT file.
		/// </summary>
		/// <param name="param"></param>
		private async void ExecuteSaveSampleTime(object param)
		{

			// Runs CheckForTimeErrors on a worker with a file name, so it both writes the file and
			// marks the file as being saved; its returned summary is not used here.
			if (param is VbbFile.RecordId id)
			{

				// Built the same way CanSaveSampleTime builds it, so the can-execute check and the
				// save agree on the file.
				var saveFileName = GetSampleTimeFileName(FileName, id);

				try
				{
					await Task.Run(() => CheckForTimeErrors(VbbFile, VbbFile.ChannelGroups.First(g => g.Id == (int)id), saveFileName));
				}
				catch (Exception ex)
				{
					// A failed save is shown as failed instead of being thrown out of this async
					// void method.
					MessageBox.Show("Save failed" + Environment.NewLine + saveFileName + Environment.NewLine + ex.Message);
					return;
				}

				MessageBox.Show("Saved" + Environment.NewLine + saveFileName);
			}
		}

		/// <summary>
		/// The shared time format is set to four decimals for the report and put back afterwards,
		/// with IsBusy held for the duration.
		/// </summary>
		private async void ExecuteSaveRecordsInOrder(object param)
		{

			string oldFormat = FormatOptions.Instance.Time.Format;
			FormatOptions.Instance.Time.Format = "0.0000";

			IsBusy = true;

			await Task.Run(() => RecordsInOrder());

			FormatOptions.Instance.Time.Format = oldFormat;

			IsBusy = false;
		}

		/// <summary>
		/// For run.vbb and a record id whose enum name is N, the name is run.N Sample Time.TXT in
		/// the same folder.
		/// </summary>
		private string GetSampleTimeFileName(string vbbFileName, Racelogic.FileRoutines.RacelogicDataFile.VbbFile.RecordId id) => Path.ChangeExtension(vbbFileName, $".{id} Sample Time.TXT");

		#endregion

		#region INotifyPropertyChanged Handling

		/// <summary>
		/// Raises a notification on any property changes
		/// </summary>
		/// <param name="propertyName">The name of the property that's changed</param>
		private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			// Raised on whichever thread calls it; the setters that can run on workers wrap the
			// call in the dispatcher.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		#region VBB methods

		/// <summary>
		/// Order: publish the file, build the details text, check the GNSS group's record times,
		/// build the extended groups and check their sample times, then print diagnostics. A
		/// failure while building the details or during the GNSS check stops here, with the error
		/// shown through LoadException and the file left loaded.
		/// </summary>
		private async void ExtractFileDetails(VbbFile vbb, string filename)
		{

			// IsBusy ends here, and CheckingForTimeErrors keeps loading and saving disabled while
			// the checks run.
			IsBusy = false;
			Channels = null;
			VbbFile = vbb;
			var startAndEndTime = vbb.GetStartAndEndTimeIncludingDayCount();

			FileName = filename;

			try
			{
				// Unit information appears only when both type and sub type are present, and the
				// serial number only when present. An exception while formatting, including from
				// GetUnitDictionaryInformation, goes to the catch.
				FileDetails = new StringBuilder()
					.Append(Path.GetFileName(filename) + " :  ")
					.AppendLine($"Log Rate = {vbb.Details.LogRateHz}Hz")
					.AppendLine("Creation Date = " + vbb.Details.CreationDateTime)
					.Append("Start time = " + new TimeSeconds(startAndEndTime.Item1).ToString(TimeUnit.Seconds) + "    ")
					.AppendLine("End time = " + new TimeSeconds(startAndEndTime.Item2).ToString(TimeUnit.Seconds))
					.AppendLine("UnitInfo = " + (VbbFile.Details.UnitInformation != null && VbbFile.Details.UnitInformation.UnitType.HasValue && VbbFile.Details.UnitInformation.SubType.HasValue ? GetUnitDictionaryInformation() : "Required dictionaries not in file"))
					.AppendLine("Serial Number = " + (VbbFile.Details.UnitInformation != null && VbbFile.Details.UnitInformation.SerialNumber.HasValue ? VbbFile.Details.UnitInformation.SerialNumber.Value.ToString() : "Not available"))
					.AppendLine($"Line count = {VbbFile.Details.LineCount}")

					.ToString();
			}
			catch (Exception ex)
			{
				// The error message keeps the log rate and the raw start and end times, so they
				// can be seen even when formatting fails.
				LoadException = new Exception(new StringBuilder()
							.AppendLine("Load error")
							.AppendLine()
							.AppendLine(filename ?? "")
							.AppendLine("Error in file details")
							.AppendLine($"Log Rate = {vbb.Details.LogRateHz}Hz")
							.AppendLine($"Start time = {startAndEndTime.Item1}")
							.AppendLine($"End time = {startAndEndTime.Item2}")


															.ToString(), ex); 
				return;
			}

			GnssTimeErrors = "GNSS Time errors : ";
			CheckingForTimeErrors = true;

			(List<(double, double)>, string, bool hasSampleTimeError) gnssErrors;
			try
			{
				// First throws when the file has no group with the GPS identifier, and that
				// exception lands in the catch below. Passing no file name runs the analysis
				// without writing anything.
				gnssErrors = await Task.Run(() => CheckForTimeErrors(vbb, vbb.ChannelGroups.First(g => g.Id == VbbFile.GpsGroupIdentifier), null));
			}
			catch(Exception ex)
			{
				LoadException = new Exception(new StringBuilder()
							.AppendLine("Load error")
							.AppendLine()
							.AppendLine(filename ?? "")
							.AppendLine("Error checking GNSS record times.")

															.ToString(), ex);
				CheckingForTimeErrors = false;
				return;
			}

			// "None detected" needs both no backward time steps and a single sample rate.
			if (gnssErrors.Item1.Count == 0 && gnssErrors.hasSampleTimeError == false)
			{

				GnssTimeErrors = "GNSS Time errors : None detected";
				GnssTimeErrorDetails = null;
			}
			else
			{
				var sb = new StringBuilder();
				GnssTimeErrors = "GNSS Time errors :";
				if (gnssErrors.Item1.Count > 0)
				{
					// Each pair is a record time and the following time that was equal to it or
					// earlier.
					foreach (var item in gnssErrors.Item1)
						sb.AppendLine("   time 1 = " + new TimeSeconds(item.Item1).ToString(TimeUnit.Seconds) + "   time 2 = " + new TimeSeconds(item.Item2).ToString(TimeUnit.Seconds));
				}
				if(gnssErrors.hasSampleTimeError)
				{
					sb.AppendLine("Sample rate errors.  Expand channel group for details.");
				}

				GnssTimeErrorDetails = sb.ToString();
				
				HasGnssTimeErrors = true;
			}

			var xtdGroups = new List<ExtendedChannelGroupDefinition>(VbbFile.ChannelGroups.Count);
			foreach (var group in VbbFile.ChannelGroups)
			{
				// Each group gets a wrapper that holds its own sample-time results for display.
				xtdGroups.Add(new ExtendedChannelGroupDefinition(VbbFile, group));
			}

			ExtendedChannelGroups = new List<ExtendedChannelGroupDefinition>(xtdGroups);
			// Requery through the dispatcher so the min/max commands see the new groups.
			Application.Current.Dispatcher.Invoke(() => CommandManager.InvalidateRequerySuggested());

			// Every group's sample times are checked on a worker; clearing CheckingForTimeErrors
			// afterwards re-enables loading and saving.
			await Task.Factory.StartNew(() => ExtendedChannelGroups.ForEach(xtd => xtd.CheckSampleTimes()));
			CheckingForTimeErrors = false;

			// Diagnostic output only: each record from offset 1 whose record time is 0 is written
			// to the console with the records at the offsets on either side and their day counts.
			foreach (var channelGroup in vbb.ChannelGroups)
			{
				channelGroup.Reset();
				for (int i = 1; i < channelGroup.RecordCount; i++)
				{
					if (channelGroup.AtOffset(i).Item2 == 0)
					{
						Console.WriteLine($"{channelGroup.Id} : {channelGroup.AtOffset(i)} day = {channelGroup.GetDayCount(channelGroup.AtOffset(i).Item1)}, last {channelGroup.AtOffset(i - 1)} day = {channelGroup.GetDayCount( channelGroup.AtOffset(i - 1).Item1)}, next {channelGroup.AtOffset(i + 1)} day = {channelGroup.GetDayCount( channelGroup.AtOffset(i + 1).Item1)}");
					}
				}
			}
		}

		/// <summary>
		/// Gets the unit type and sub type of the loaded file with the matching module description.
		/// </summary>
		/// <returns></returns>
		private string GetUnitDictionaryInformation()
		{
			// Modules.List.First throws when no module has this unit type, and ExtractFileDetails
			// reports that as a file details error.
			var unitInformation = VbbFile.Details.UnitInformation;
			var module = Modules.List.First(m => m.UnitType == unitInformation.UnitType);
			string description = module.UserFriendlyName;

			try
			{
				// A matching sub type replaces the module's friendly name, and if several match,
				// the last one wins. Any failure here keeps the module name.
				foreach (var subType in module.SubTypes.Where(s => s.Value == (byte)unitInformation.SubType.Value))
				{
					description = subType.Description;
				}
			}
			catch
			{
			}

			// Type and sub type are printed as two hex digits each, so unit type 0x3C with sub
			// type 's' gives "0x3C73" followed by the description.
			return new StringBuilder("0x" + unitInformation.UnitType.Value.ToString("X2") + ((byte)unitInformation.SubType.Value).ToString("X2") + "   ").Append(description).ToString();
		}

		/// <summary>
		/// Reads a group's records in order and returns the times that went backwards, a summary of
		/// the sample rates, and whether more than one rate occurred. With a file name it also
		/// writes a row per record. The rate between records is 1 / (time difference) in Hz,
		/// rounded to three decimals and counted per value. Example: times 10.0, 10.1, 10.2 give
		/// two rates of 10, so the summary is "All sample were at a rate of 10 Hz"; one 0.2 s gap
		/// adds a rate of 5 and sets hasSampleTimeError.
		/// </summary>
		internal static (List<(double, double)>, string, bool hasSampleTimeError) CheckForTimeErrors(VbbFile vbb, VbbFile.ChannelGroupDefinition group, string filename)
		{
			bool hasSampleTimeError = false;
			var lastTimeFormat = FormatOptions.Instance.Time.Format;

			double timeDiff = 0;

			// FormatOptions is a shared singleton, so the previous time format is restored before
			// each return.
			FormatOptions.Instance.Time.Format = "0.0000";
			if (!string.IsNullOrEmpty(filename))
			{
				// While the name is in FilesBeingSaved, CanSaveSampleTime disables saving to that
				// same file. The list is changed on the UI thread, where CanSaveSampleTime reads
				// it, and requery is forced because this runs off the UI thread.
				Application.Current.Dispatcher.Invoke(() =>
				{
					FilesBeingSaved.Add(filename);
					CommandManager.InvalidateRequerySuggested();
				});
			}

			var details = new List<(double, double)>();

			// An empty group returns no pairs, empty text and no rate error, with the time format
			// restored first.
			if (group.RecordCount == 0) { FormatOptions.Instance.Time.Format = lastTimeFormat; return (details, "", hasSampleTimeError); }
			else
			{
				

				group.Reset();

				int logIndex = 0;

				bool writeCondensedData = false;
				// The condensed layout is offered only when writing a file and the current user
				// name equals one fixed value; otherwise the full layout is used.
				if (!string.IsNullOrWhiteSpace(filename) && string.Equals(Environment.UserName, "Jamie Example"))
					writeCondensedData = MessageBox.Show("Condensed file?", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

				TextWriter writer = null;
				try
				{
					// With no file name the writer is null, every writer?. call is skipped, and
					// only the analysis runs, as in the GNSS check during load.
					writer = string.IsNullOrEmpty(filename) ? null : new StreamWriter(filename);

					// Keyed by rounded rate. The value holds the first record seen at that rate, a
					// day count, that record's index and a count of occurrences. The day count is
					// replaced with the current one at every later match, while the record and
					// index stay those of the first match.
					var sampleTimes = new Dictionary<double, ((long, uint), int, int, int)>();
					double diffFromLast = 0;
					// Index 0 is read at offset 1, and every later index is read at offset index +
					// 1. In each record, Item1 is printed as the file position and Item2 as the
					// record time.
					var lastRecord = group.AtOffset(logIndex + 1);
					
					int dayCount = group.GetDayCount(lastRecord.Item1);
					double lastSampleTime = Racelogic.FileRoutines.RacelogicDataFile.VbbFile.GetSampleTime(lastRecord, dayCount);

					if (!writeCondensedData)
					{
						writer?.WriteLine("day:time         : record time   : record index :    time diff           : time diff 2dp : file position (from start of data)");
						// The first row has no previous record, so its rate columns show 0.
						writer?.WriteLine($"{new TimeSeconds(lastSampleTime).ToString(TimeUnit.Seconds).PadRight(16)} : {lastRecord.Item2} : {logIndex.ToString( "000000000000")} :    {diffFromLast.ToString().PadRight(19)} : {Math.Round(diffFromLast, 2).ToString("0.00").PadRight(13)} : {group.AtOffset(logIndex + 1).Item1}");
					}
					else
					{
						writer?.WriteLine("day:time         : record time");
						writer?.WriteLine($"{new TimeSeconds(lastSampleTime).ToString(TimeUnit.Seconds).PadRight(16)} : {lastRecord.Item2}");
					}

					bool hasDaysOver255 = false;
					// The first record is read before the loop and the pre-increment starts at
					// index 1, so RecordCount records are read in all.
					while (++logIndex < group.RecordCount)
					{
						lastRecord = group.AtOffset(logIndex + 1);
						// Once any record time reaches this value, the summary adds one line
						// saying record times do not reset at midnight; it has no other effect.
						if(!hasDaysOver255 && lastRecord.Item2 >= 60 * 60 * 24 * 10000)
						{
							hasDaysOver255 = true;
						}

						dayCount = group.GetDayCount(lastRecord.Item1);
						var thisSampleTime = Racelogic.FileRoutines.RacelogicDataFile.VbbFile.GetSampleTime(lastRecord, dayCount);

						// Despite its name this holds a rate, not a time step: a 0.05 s step gives
						// 20 Hz. A repeated time gives an infinite rate and a backward step a
						// negative one, so both also count as extra rates.
						diffFromLast = 1 / (thisSampleTime - lastSampleTime);

						if (!writeCondensedData)
						{
							writer?.WriteLine($"{new TimeSeconds(thisSampleTime).ToString(TimeUnit.Seconds).PadRight(16)} : {lastRecord.Item2} : {(logIndex).ToString("000000000000")} :    {diffFromLast.ToString().PadRight(19)} : {Math.Round(diffFromLast, 2).ToString("0.00").PadRight(13)} : {group.AtOffset(logIndex + 1).Item1}");
						}
						else
						{
							writer?.WriteLine($"{new TimeSeconds(thisSampleTime).ToString(TimeUnit.Seconds).PadRight(16)} : {lastRecord.Item2}");
						}

						// A backward or repeated time is listed only when the earlier time plus
						// the last forward step is under a day. With a last step of 0.1, 86399.95
						// to 0.05 is not listed, while 500.0 to 499.9 is. A forward step updates
						// that last step, rounded to the millisecond.
						if (thisSampleTime <= lastSampleTime)
						{
							if (lastSampleTime + timeDiff < 60 * 60 * 24)
							{
								details.Add((lastSampleTime, thisSampleTime));
							}
						}
						else timeDiff = Math.Round(thisSampleTime - lastSampleTime, 3);

						// Rounding merges jitter, so 19.9996 and 20.0004 both count as 20.
						diffFromLast = Math.Round(diffFromLast, 3);
						// A repeated rate only increases the count and replaces the day count, as
						// described at the dictionary.
						if (sampleTimes.ContainsKey(diffFromLast))
							sampleTimes[diffFromLast] = (sampleTimes[diffFromLast].Item1, dayCount, sampleTimes[diffFromLast].Item3, sampleTimes[diffFromLast].Item4 + 1);
						else
						{
							// Offset logIndex + 1 is the current record, stored as the first one
							// seen at this rate.
							sampleTimes.Add(diffFromLast, ((group.AtOffset(logIndex + 1), dayCount, logIndex, 1)));
						}

						lastSampleTime = thisSampleTime;

					}

					var sb = new StringBuilder();

					if (hasDaysOver255)
					{
						sb.AppendLine("Record times do not reset at midnight.");
					}

					// Exactly one rate gives a one-line summary; otherwise each rate is listed and
					// the result is flagged as a sample-time error.
					if (sampleTimes.Count == 1)
					{
						sb.AppendLine($"All sample were at a rate of {sampleTimes.First().Key} Hz.");
					}
					else
					{
						hasSampleTimeError = true;
						foreach (var s in sampleTimes)
						{
							// Each line gives the count, with "sample" made plural above one, the
							// rate, the first record's time and index, and its byte position,
							// found by adding the record position to vbb.StartOfData.
							sb.AppendLine($"{s.Value.Item4} sample{(s.Value.Item4 > 1 ? "s" : "")} at a rate of {s.Key} Hz.  First seen at time {s.Value.Item1.Item2} day {s.Value.Item2} ({new TimeSeconds(Racelogic.FileRoutines.RacelogicDataFile.VbbFile.GetSampleTime(s.Value.Item1, group.GetDayCount(s.Value.Item1.Item1))).ToString(TimeUnit.Seconds)}), record {s.Value.Item3}, {vbb.StartOfData + s.Value.Item1.Item1} bytes into file.");
						}
					}

					// The finally block runs before the caller receives this result.
					return (details, sb.ToString(), hasSampleTimeError);
				}
				finally
				{
					// Also when creating the file or reading a record throws, so the file is not
					// left open, saving to it is not left disabled and the shared time format is
					// not left changed.
					writer?.Dispose();

					if (!string.IsNullOrEmpty(filename))
					{
						Application.Current.Dispatcher.Invoke(() =>
						{
							FilesBeingSaved.Remove(filename);
							CommandManager.InvalidateRequerySuggested();
						});
					}

					FormatOptions.Instance.Time.Format = lastTimeFormat;
				}
			}
		}

		#endregion
		#endregion

		#region Shutdown

		private void Root_Closing(object sender, CancelEventArgs e)
		{
			// The serial port is closed when the window closes, whether or not it was open.
			Port?.ClosePortAndCleanup();
		}
		#endregion

		#region VBO File
		/// <summary>
		/// Returns true only for a VBox-type file from a unit with the same unit type and sub-type
		/// letters as IsVB3iS, which also has an extra section named exactly EepromSectionName.
		/// Every false result comes with an error text for the caller to show.
		/// </summary>
		private bool CheckVboDataIsAcceptable(out string error, Racelogic.FileRoutines.RacelogicDataFile.LoadCompleteEventArgs obj)
		{
			bool eepromLine = false;
			error = null;

			if (obj.ParsedData?.Details != null)
			{
				if (obj.ParsedData.Details.VBoxType == VBoxType.VBox)
				{
					if (obj.ParsedData.Details.UnitInformation.UnitType == 0x3C && (obj.ParsedData.Details.UnitInformation.SubType == 's' || obj.ParsedData.Details.UnitInformation.SubType == 'S'))
					{
						if (obj.ParsedData.Details.ExtraSections?.Count > 0)
						{
							// A missing section gives null, which the ?. and ?? on the next line
							// handle.
							var lineSection = obj.ParsedData.Details.ExtraSections.FirstOrDefault(s => string.Equals(s.Name, RacelogicDataFile.EepromSectionName));

							if (string.Equals(lineSection?.Name ?? "", RacelogicDataFile.EepromSectionName)) eepromLine = true;
							else error = "File does not contain EEPROM information.";
						}
						else error = "File does not contain EEPROM information.";
					}
					else error = "VBO support is only implemented for VB3i S." + Environment.NewLine + $"File is from {obj.ParsedData.Details.VBoxType}.{Environment.NewLine}Unit type = 0x{obj.ParsedData.Details.UnitInformation.UnitType?.ToString("X2")},   Sub type = {obj.ParsedData.Details.UnitInformation.SubType}";
				}
				else error = "VBO support is only implemented for VB3i S." + Environment.NewLine + $"File is from {obj.ParsedData.Details.VBoxType}.{Environment.NewLine}Unit type = 0x{obj.ParsedData.Details.UnitInformation.UnitType?.ToString("X2")},   Sub type = {obj.ParsedData.Details.UnitInformation.SubType}";
			}
			else error = "File does not contian valid data.";

			return eepromLine;
		}

		private void ShowBinaryDataWindow(string header, VbbFile.BinaryDataBlock binaryBlock, (VbbFile.BinaryDataBlock.BinaryDataBlockType, byte[]) binary)
		{
			// The save name uses the block type's enum name in place of the data file's extension,
			// as in ExecuteGetBinaryData.
			var saveFileName = Path.ChangeExtension(FileName, $".{binary.Item1}.TXT");

			new TextWindow(saveFileName, new StringBuilder().AppendLine(binaryBlock.Name + " : " + header).AppendLine().Append(FormatBinaryData(binaryBlock, binary)).ToString()).ShowDialog();
		}

		/// <summary>
		/// Hex dump with 16 bytes per row, each row led by its offset in eight hex digits. The loop
		/// test is strict, so the final full or partial row is always written by the tail branch.
		/// Example: 32 bytes give a row at 0x00000000 from the loop and a row at 0x00000010 from
		/// the tail; 20 bytes give a full row and then 4 bytes at 0x00000010. An empty array gives
		/// an empty string.
		/// </summary>
		internal static string FormatBinaryData(VbbFile.BinaryDataBlock binaryBlock, (VbbFile.BinaryDataBlock.BinaryDataBlockType, byte[]) binary)
		{
			var bytes = new StringBuilder();

			int i = 0;
			while (i + 16 < binary.Item2.Length)
			{
				bytes.Append("0x" + i.ToString("X8") + "   ");
				for (int j = 0; j < 16; j++)
				{
					bytes.Append(" " + binary.Item2[i + j].ToString("X2"));
				}
				i += 16;
				bytes.AppendLine();
			}

			if (i < binary.Item2.Length)
			{
				bytes.Append("0x" + i.ToString("X8") + "   ");
				while (i < binary.Item2.Length)
				{
					bytes.Append(" " + binary.Item2[i++].ToString("X2"));
				}
				bytes.AppendLine();
			}

			return bytes.ToString();
		}
		#endregion

		#region Save Records in Order

		private void RecordsInOrder()
		{
			// The report goes beside the data file as "<name>.Records in order.TXT".
			string saveFileName = Path.ChangeExtension(FileName, $".Records in order.TXT");
			using (var writer = new StreamWriter(saveFileName))
			{
				VbbFile.ChannelGroups.ForEach(cg =>
				{
					// Every group's read position is reset before the walk, and a legend of id and
					// RecordId name is written first.
					cg.Reset();
					writer.WriteLine($"{cg.Id:000} = {(VbbFile.RecordId)cg.Id}");
				});
				writer.WriteLine();

				PercentageComplete = 0;
				int newPercentage;

				var totalGps = VbbFile.ChannelGroups.Find(cg => cg.Id == VbbFile.GpsGroupIdentifier).RecordCount;

				double sampleTime = 0;
				double lastSampleTime = 0;

				// Counts how many records of each group id have been seen. A group's first record
				// stores 0 and is read at offset 1, so every record is read at offset count + 1.
				// Example: an item of ids [a, b, a] reads a at offset 1, b at offset 1 and a at
				// offset 2.
				Dictionary<byte, int> tag = new Dictionary<byte, int>();

				foreach (var item in VbbFile.RecordsInOrder)
				{
					foreach (var tagItem in item)
					{
						if (tag.ContainsKey(tagItem)) tag[tagItem]++;
						else tag.Add(tagItem, 0);

						// A GPS record writes its time as a line prefix and drives progress: 250
						// of 1000 GPS records give 25%. Progress is raised only when it rises.
						if (tagItem == VbbFile.GpsGroupIdentifier)
						{
							var group = VbbFile.ChannelGroups.First(cg => cg.Id == tagItem);
							var dateTimeRecord = group.AtOffset(tag[tagItem] + 1);
							lastSampleTime = VbbFile.GetSampleTime(dateTimeRecord, group.GetDayCount(dateTimeRecord.Item1));
							writer.Write(new TimeSeconds(lastSampleTime).ToString(TimeUnit.Seconds) + " : ");

							newPercentage = tag[VbbFile.GpsGroupIdentifier] * 100 / totalGps;
							if (newPercentage > PercentageComplete) PercentageComplete = newPercentage;
						}

						var recordInformationGroup = VbbFile.ChannelGroups.First(cg => cg.Id == tagItem);
						var dateTimeRecordInformation = recordInformationGroup.AtOffset(tag[tagItem] + 1);

						sampleTime = VbbFile.GetSampleTime(dateTimeRecordInformation, recordInformationGroup.GetDayCount(dateTimeRecordInformation.Item1));

						// Records whose time equals the last GPS time within 1e-11 are written on
						// the same line; any other record starts a new indented line with its own
						// time.
						if (Maths.Compare(lastSampleTime, sampleTime, 1e-11) == ValueIs.Equal)
						{
							writer.Write(tagItem.ToString("000") + "  ");
						}
						else
						{
							writer.WriteLine();
							writer.Write("   " + new TimeSeconds(sampleTime).ToString(TimeUnit.Seconds) + " : " + tagItem.ToString("000") + " ");
						}

					}

					// Each item of the sequence ends its line and is flushed, so the file grows as
					// the walk goes on.
					writer.WriteLine();
					writer.Flush();
				}
			}


			MessageBox.Show("File saved :" + Environment.NewLine + saveFileName);
		}
		#endregion

		/// <summary>
		/// The messenger token that marks a string message as a dropped file name.
		/// </summary>
		internal enum MessageToken
		{
			FileDrop
		}
	}
}
