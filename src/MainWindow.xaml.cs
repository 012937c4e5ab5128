/*
 * Lets the user browse datasets, edit the labelled objects in each one and save labels and
 * metadata back through ClientThread.Instance. Each load, capture, delete or filter fetch goes
 * through a new LoaderWindow, and ProcessEntry installs a loaded entry. ProcessEntry copies the
 * entry's labels into the one Objects instance shared with render2D and render3D, and it can
 * colour points by projecting them into the entry's camera image. Changes to the objects raise
 * ObjectsEventHandler, which rebuilds the label list and sets objectsModified. SaveObjects checks
 * that flag before any navigation or close and offers to save.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

using SharpGL;
using SharpGL.WPF;

using static DNN3DSelect.ClientThread;

using System.Collections.Concurrent;

using System.Drawing;
using System.Drawing.Imaging;

using System.Windows.Controls;

using System.Globalization;


namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each menu handler closes a visible earlier instance before creating a new one, so a
        /// repeat click replaces an open dialog instead of stacking a second one.
        /// </summary>
        protected AboutWindow		aboutWindow		 = null;
        protected ObjectWindow		objectWindow	 = null;
        protected LoaderWindow		loaderWindow	 = null;
		protected ExportWindow	    exportWindow	 = null;
		protected ConnectionWindow	connectionWindow = null;
		
		/// <summary>
		/// Passed to PointCloud as an opaque object so the colour generator can read the image
		/// bytes together with the camera pose and FOV of the same entry.
		/// </summary>
		private class ImageCastColorGeneratorExtra
		{
			public byte[] imageData;
			public int imageWidth, imageHeight;
			
			public CameraPos cameraPos;
			public CameraFOV cameraFOV;
		}
		
		/// <summary>
		/// Projects a 3D point into the camera image with Render3D.Cast3DPoint and returns the
		/// colour of the pixel it lands on. Scaling by width-1 and height-1 treats the projected X
		/// and Y as fractions of the image size.
		/// </summary>
		private static UInt32 ImageCastColorGenerator(PointCloud.Point3D point, object imageCastColorGeneratorExtra)
		{
			if(point == null) {
				throw new ArgumentNullException("point");
			}
			ImageCastColorGeneratorExtra extra = imageCastColorGeneratorExtra as ImageCastColorGeneratorExtra;
			
			Point2D pt = Render3D.Cast3DPoint(point, extra.cameraPos, extra.cameraFOV);
			// A negative coordinate means the point falls outside the camera view, so it is
			// coloured black.
			if(pt.X < 0 || pt.Y < 0) {
				return 0x000000;
			}
			
			int row = (int) (pt.Y * (extra.imageHeight - 1));
			// Pixels are 4 bytes each, row-major, and the shift by 2 multiplies by 4. Example:
			// with a 640-pixel-wide image, X mapped to column 10 and Y to row 2 give index = (10 +
			// 2*640) * 4 = 5160. Only the first three bytes of a pixel are read.
			int index = ((int) (pt.X * (extra.imageWidth - 1)) + row * extra.imageWidth) << 2;
			// Byte 0 goes to bits 16-23, byte 1 to bits 8-15 and byte 2 to bits 0-7. For example,
			// bytes 0x12, 0x34 and 0x56 give 0x123456.
			return ((0xffu & extra.imageData[index + 0]) << 16) |
				   ((0xffu & extra.imageData[index + 1]) <<  8) |
				   ((0xffu & extra.imageData[index + 2]) <<  0);
		}
		
		/// <summary>
		/// Holds the current dataset. The constructor sets a placeholder with ID 0 so entry.ID
		/// checks and the Dispose in ProcessEntry work before the first load.
		/// </summary>
		protected Entry entry;
		protected Objects objects;
        /// <summary>
        /// Set by every Objects event, and cleared after a load or a successful save. SaveObjects
        /// reads it to decide whether to prompt.
        /// </summary>
        protected bool objectsModified;
		
		/// <summary>
		/// While true, labels_SelectionChanged does not copy the list index back into objects.
		/// ObjectsEventHandler sets it while it rewrites the list.
		/// </summary>
		protected bool ignoreSelect;
		
		/// <summary>
		/// The last text given to UpdateEmptyLabels, reused for new objects that have no text.
		/// </summary>
		protected String label;
		/// <summary>
		/// Checksum of the objects as last shown in the label list. The list is only rebuilt when
		/// objects.Checksum differs.
		/// </summary>
		protected String objChecksum;
		
		public MainWindow()
        {
			entry = new Entry(0, new Metadata(null), null, 0, 0);
            objects = new Objects();
			
            // Must run before the handler assignments below, because the controls they touch are
            // created here.
            InitializeComponent();
            Title = FindResource("WindowCaption").ToString();
			
			datasetId.ButtonUpHandler = new DatasetId.EventHandler(Dataset_Up);
			datasetId.ButtonDownHandler = new DatasetId.EventHandler(Dataset_Down);
			exposureTime.OnSaveHandler = new ExposureTime.SaveHandler(ExposureTime_Save);
			pointSize.OnChangeHandler = new PointSizeSlider.ChangeHandler(PointSize_Change);
			
			// objects is never reassigned; ProcessEntry refills it with Clone, so the references
			// handed to both renderers here stay current.
			objects.AddEventHandler(new Objects.EventHandler(ObjectsEventHandler));
			render2D.UpdateObjects(objects);
            render3D.UpdateObjects(objects);
        }
		
		/// <summary>
		/// Show is non-modal, so callers carry on as soon as the loader window opens.
		/// </summary>
		private void PerformOperation(LoaderWindow.OperationType type, UInt32 id = 0)
		{
			loaderWindow = new LoaderWindow(this, type, id);
			loaderWindow.Show();
		}
		
		/// <summary>
		/// Builds a fresh Objects from the entry's labels, rebuilds the point cloud and camera, and
		/// fills the metadata controls. It then copies the labels into the shared objects and
		/// finally swaps in the new entry.
		/// </summary>
		public void ProcessEntry(Entry entry)
		{
			if(entry == null) {
				throw new ArgumentNullException("entry");
			}
			
			Objects objs = new Objects();
			
			foreach (ClientThread.Label l in entry.Labels) {
                // Label IDs are unsigned here and cast to int for Object.
                objs.Add(new Object(l.Position, l.Size, l.VecIn, l.VecOut, l.Caption, (int) l.ID));
            }
            
            ImageCastColorGeneratorExtra imageCastColorGeneratorExtra = new ImageCastColorGeneratorExtra();
            imageCastColorGeneratorExtra.imageData = render2D.LoadImage(entry.Image);
            imageCastColorGeneratorExtra.imageWidth = entry.Image.Width;
            imageCastColorGeneratorExtra.imageHeight = entry.Image.Height;
            
            imageCastColorGeneratorExtra.cameraPos = entry.Metadata.CameraPos;
            imageCastColorGeneratorExtra.cameraFOV = entry.Metadata.CameraFOV;
            
            // Colours are fixed when the PointCloud is built, so toggling showColorPoints reloads
            // the entry.
            if(showColorPoints.IsChecked) {
				render3D.PointCloud = new PointCloud(entry.Data, ImageCastColorGenerator, imageCastColorGeneratorExtra);
			}else {
				render3D.PointCloud = new PointCloud(entry.Data, null, null);
			}
			render3D.SetCamera(entry.Metadata.CameraPos.Position, entry.Metadata.CameraPos.Angle, entry.Metadata.CameraFOV.Horizontal, entry.Metadata.CameraFOV.Vertical);
			
			ctrlCamSensor.Value       = entry.Metadata.CameraSensor;
            ctrlCamFocalLength.Value  = entry.Metadata.CameraFocalLength.ToString(CultureInfo.InvariantCulture);
            ctrlLidarType.Value	      = entry.Metadata.LidarType;
            ctrlDataSetType.Value     = entry.Metadata.DataSetType;
            ctrlOrchardType.Value     = entry.Metadata.OrchardType;
            ctrlFruitType.Value       = entry.Metadata.FruitType;
            ctrlFruitColor.Value      = entry.Metadata.FruitColor;
            
            ctrlWind.Value            = entry.Metadata.Wind;
            ctrlPrecipitation.Value   = entry.Metadata.Precipitation;
            ctrlFog.Value             = entry.Metadata.Fog;
            ctrlTimeOfDay.Value       = entry.Metadata.TimeOfDay;
            
            datasetId.ID              = entry.ID.ToString();
            
			// The flag is reset after Clone so a freshly loaded entry starts unmodified, even if
			// Clone triggers ObjectsEventHandler, which sets it.
			objects.Clone(objs);
			objectsModified = false;
            
            // The previous entry is disposed only after the new one's data has been used above.
            this.entry.Dispose();
			this.entry = entry;
            
		}
		
		public void ShowFilters(List<Filter> filters)
		{
            if(filters == null) {
				throw new ArgumentNullException("filters");
			}
			
			if(exportWindow != null && exportWindow.IsVisible) {
				exportWindow.Close();
			}
			
			exportWindow = new ExportWindow(filters, this);
			exportWindow.Show();
		}
        
        /// <summary>
        /// Prompts only when there are unsaved edits. Yes saves through SaveLabel_Click and No
        /// discards them. The prompt has no cancel, so callers always proceed.
        /// </summary>
        private void SaveObjects(object sender)
        {
			if(objectsModified) {
				if(MessageBox.Show(FindResource("LabelsModifiedCaption").ToString(), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
					SaveLabel_Click(sender, null);
				}
			}
        }
		
		public void MainWindow_CapturePointCloudClick(object sender, RoutedEventArgs e)
        {
            SaveObjects(sender);
			PerformOperation(LoaderWindow.OperationType.LoadNew);
		}

        public void MainWindow_LoadPointCloudClick(object sender, RoutedEventArgs e)
        {
            UInt32 id = 0;
            
            try {
				// Convert.ToUInt32 throws on text that is not numeric, negative or too large. The
				// error is reported before any save prompt or load.
				id = Convert.ToUInt32(datasetId.ID);
			}catch {
				MessageBox.Show(FindResource("InvalidDataSetIDError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
            
            SaveObjects(sender);
			PerformOperation(LoaderWindow.OperationType.Load, id);
		}
		
        public void MainWindow_DeletePointCloudClick(object sender, RoutedEventArgs e)
		{
			// The {$ID} placeholder in the resource text is replaced with the current dataset ID.
			// Deleting does not call SaveObjects.
			if(MessageBox.Show(FindResource("DeleteDataSetCaption").ToString().Replace("{$ID}", entry.ID.ToString()), Title, MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.No) {
				return;
			}
			
			PerformOperation(LoaderWindow.OperationType.Delete, entry.ID);
		}
        
        
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
			try {
				// Falls back to 0 if the client cannot report the exposure time.
				exposureTime.Value = ClientThread.Instance.GetExposureTime();
			}catch {
				exposureTime.Value = 0;
			}
			PerformOperation(LoaderWindow.OperationType.LoadLatest);
			
			// Inverse of PointSize_Change: a radius of 0.05 shows as 1 on the slider.
			pointSize.Value			= render3D.PointRadius * 20;
			editLabel.IsEnabled		= objects.Count > 0;
			deleteLabel.IsEnabled	= objects.Count > 0;
		}
        
        
        
        private void Dataset_Down(object sender)
		{
			// There is no dataset before ID 0.
			if(entry.ID == 0) {
				return;
			}
            SaveObjects(sender);
			PerformOperation(LoaderWindow.OperationType.Load, entry.ID - 1);
		}
		
		/// <summary>
		/// No upper bound is checked here.
		/// </summary>
		private void Dataset_Up(object sender)
		{
			SaveObjects(sender);
			PerformOperation(LoaderWindow.OperationType.Load, entry.ID + 1);
		}
		
		private void ExposureTime_Save(object sender, double value)
		{
			ClientThread.Instance.SetExposureTime(value);
		}
		
		private void PointSize_Change(object sender, double value)
		{
			// Reads pointSize.Value rather than the value argument. A slider value of 1 gives a
			// radius of 0.05.
			render3D.PointRadius = (float) (pointSize.Value / 20f);
		}
		
		
		
		private void MenuItem_Export_Click(object sender, RoutedEventArgs e)
		{
			PerformOperation(LoaderWindow.OperationType.LoadFilters);
		}

		private void MenuItem_Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
		
		private void MenuItem_About_Click(object sender, RoutedEventArgs e)
		{
			if(aboutWindow != null && aboutWindow.IsVisible) {
				aboutWindow.Close();
			}
			
			aboutWindow = new AboutWindow(this);
			aboutWindow.Show();
		}

		private void MenuItem_Connection_Click(object sender, RoutedEventArgs e)
		{
			if(connectionWindow != null && connectionWindow.IsVisible) {
				connectionWindow.Close();
			}
			
			connectionWindow = new ConnectionWindow(this);
			connectionWindow.Show();
		}
		
		private void MenuItem_ShowColorPoints_Checked(object sender, RoutedEventArgs e)
        {
			// Skipped while entry.ID is 0; otherwise the current dataset is reloaded so the point
			// colours follow the new setting.
			if(entry.ID > 0) {
                SaveObjects(sender);
				PerformOperation(LoaderWindow.OperationType.Load, entry.ID);
			}
		}

		private void MenuItem_ShowColorPoints_Unchecked(object sender, RoutedEventArgs e)
        {
			if(entry.ID > 0) {
                SaveObjects(sender);
				PerformOperation(LoaderWindow.OperationType.Load, entry.ID);
			}
		}
		
		private void SaveMetadata_Click(object sender, RoutedEventArgs e)
        {
            try {
                // Only the editable controls are sent; the camera and lidar arguments are passed
                // as 0 or null.
                Metadata metadata = new Metadata(
                        ctrlDataSetType.Value,
                        0,
						null,
						null,
                        null,
                        0,
                        null,
                        ctrlWind.Value,
                        ctrlFog.Value,
                        ctrlPrecipitation.Value,
                        ctrlTimeOfDay.Value,
                        ctrlOrchardType.Value,
                        ctrlFruitType.Value,
                        ctrlFruitColor.Value
                    );
                ClientThread.Instance.UpdateMetadata(entry.ID, metadata);
            }catch(Exception) {
                MessageBox.Show(FindResource("MetadataSaveError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
		
		
		
		/// <summary>
		/// Rebuilds the label list when the objects' checksum changed, then restores the selection.
		/// The new selection goes back to labels without feeding into objects, because ignoreSelect
		/// is set.
		/// </summary>
		private void ObjectsEventHandler(object sender)
		{
			ignoreSelect = true;
			int index = objects.SelectedIndex;
			
			if(objects.Checksum != objChecksum) {
				labels.Items.Clear();
				
				// A newly selected object without text takes the last used label, or the edit
				// dialog opens if there is none yet.
				if(objects.SelectedIndex >= 0 && objects.Selected.Label.Text == null) {
					if(label != null) {
						objects.Selected.Label.Text = label;
					}else {
						EditLabel_Click(sender, null);
					}
				}
				
				List<Object> objs = objects.All;
				for(int i = 0; i < objs.Count; ++i) {
					// Rows read "[ID]: Text", for example "[3]: apple".
					labels.Items.Add("[" + objs[i].Label.ID.ToString() + "]: " + objs[i].Label.Text);
				}
				
				if(objs.Count > 0) {
					deleteLabel.IsEnabled = true;
					editLabel.IsEnabled = true;
				}else {
					deleteLabel.IsEnabled = false;
					editLabel.IsEnabled = false;
				}
				
				objChecksum = objects.Checksum;
			}
			
			// Uses the index captured before the list was cleared, because Clear resets the list
			// selection.
			labels.SelectedIndex = index;
            // Set on every event, whether or not the checksum changed.
            objectsModified = true;
            ignoreSelect = false;
		}
        
        private void SaveLabel_Click(object sender, RoutedEventArgs e)
        {
            try {
                List<ClientThread.Label> labels = new List<ClientThread.Label>();
                foreach(Object obj in objects.All) {
                    if(obj.Label.Text != null) {
                        // Objects without text are skipped. IDs of 0 or below, including the -1
                        // set by UpdateEmptyLabels, are sent as 0.
                        labels.Add(new ClientThread.Label((uint) (obj.Label.ID > 0 ? obj.Label.ID : 0),
                                    obj.Label.Text,
                                    obj.Position,
                                    obj.Size,
                                    obj.VectorIn,
                                    obj.VectorOut));
                    }
                }
                ClientThread.Instance.UpdateLabels(entry.ID, labels);
                // Cleared only when UpdateLabels returns without throwing.
                objectsModified = false;
            }catch(Exception) {
                MessageBox.Show(FindResource("LabelsSaveError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
		
		private void DeleteLabel_Click(object sender, RoutedEventArgs e)
		{
			objects.DeleteSelected();
		}
		
        private void EditLabel_Click(object sender, RoutedEventArgs e)
        {
			if(objectWindow != null && objectWindow.IsVisible) {
				objectWindow.Close();
			}
			
            // The dialog is prefilled with the selected object's current text.
            objectWindow = new ObjectWindow(this, objects.Selected.Label.Text);
            objectWindow.Show();
        }

		
		
		private void labels_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(!ignoreSelect) {
                objects.SelectedIndex = labels.SelectedIndex;
            }
		}
		
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The save prompt can't cancel the close.
			SaveObjects(sender);
		}
		
		
		
		/// <summary>
		/// With text, stores it as the default for later objects and applies it to the selected
		/// object. If that changed the checksum, the object's ID is set to -1 and only its list row
		/// is rewritten. Called with null while the selected object still has no text, it deletes
		/// that object.
		/// </summary>
		public void UpdateEmptyLabels(String label = null)
		{
			if(label != null) {
				this.label = label;
				objects.Selected.Label.Text = label;
				if(objects.Checksum != objChecksum) {
					objects.Selected.Label.ID = -1;
					labels.Items[labels.SelectedIndex] = "[" + objects.Selected.Label.ID.ToString() + "]: " + label;
					objChecksum = objects.Checksum;
				}
			}else if(objects.Selected.Label.Text == null) {
				objects.DeleteSelected();
			}
		}
	}
}
