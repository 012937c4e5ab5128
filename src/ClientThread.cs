/*
 * Gives the UI blocking, thread-safe calls to a remote data-set service through one background
 * worker that uses the ServiceClient. A public method adds a ClientRequest to a shared list under
 * the access lock and leaves inputs such as search filters, labels or metadata in fields. It then
 * polls until the worker marks that request done. The worker runs the service call and stores
 * results in fields such as entry, filters or found, and the caller copies them out under the same
 * lock. The nested Label, Metadata, Filter and Entry classes hold service data in local form and
 * mostly copy what they take in and hand out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DNN3DSelect
{
	public class ClientThread: IDisposable
	{
		/// <summary>
		/// Read-only box label with an identifier, a caption, a 3D position and size, and two 2D
		/// vectors that UpdateLabels sends as vin and vout components. The getters return the
		/// stored point objects themselves.
		/// </summary>
		public class Label
		{
			private UInt32 id;
			private string caption;
            private Point3D position, size;
			private Point2D vector_in, vector_out;

			/// <summary>
			/// The caption is required. A null point becomes all zeros, and any other point is
			/// rebuilt as a new Point3D or Point2D, so the label never holds the caller's own
			/// object.
			/// </summary>
			public Label(UInt32 id, string caption, Point3D position, Point3D size, Point2D vector_in, Point2D vector_out)
			{
				this.id = id;

				this.caption = caption ?? throw new ArgumentNullException("caption");
				this.position = (position == null) ? new Point3D(0.0, 0.0, 0.0) : new Point3D(position);
				this.size = (size == null) ? new Point3D(0.0, 0.0, 0.0) : new Point3D(size);
				this.vector_in = (vector_in == null) ? new Point2D(0.0, 0.0) : new Point2D(vector_in);
				this.vector_out = (vector_out == null) ? new Point2D(0.0, 0.0) : new Point2D(vector_out);
			}

			public UInt32 ID
			{
				get { return id; }
			}

			public string Caption
			{
				get { return caption; }
			}

            public Point3D Position
			{
				get { return position; }
			}

            public Point3D Size
			{
				get { return size; }
			}

			public Point2D VecIn
			{
            	get { return vector_in; }
			}

			public Point2D VecOut
			{
            	get { return vector_out; }
			}
		}

		/// <summary>
		/// Horizontal and vertical field of view, stored as given. The copy constructor lets
		/// Metadata keep and return instances of its own.
		/// </summary>
		public class CameraFOV
		{
			private double horizontal, vertical;

			public CameraFOV(double horizontal, double vertical)
			{
				this.horizontal = horizontal;
				this.vertical = vertical;
			}

			public CameraFOV(CameraFOV source)
			{
				this.horizontal = source.horizontal;
				this.vertical = source.vertical;
			}

			public double Horizontal
			{
				get { return horizontal; }
			}

			public double Vertical
			{
				get { return vertical; }
			}
		}

		/// <summary>
		/// Both the position and the angle are required. The constructors and both getters build
		/// new Point3D objects, so callers never share the stored ones.
		/// </summary>
		public class CameraPos
		{
			private Point3D position, angle;

			public CameraPos(Point3D position, Point3D angle)
			{
				this.position = new Point3D(position ?? throw new ArgumentNullException("position"));
				this.angle = new Point3D(angle ?? throw new ArgumentNullException("angle"));
			}

			public CameraPos(CameraPos source)
			{
				position = new Point3D(source.position);
				angle = new Point3D(source.angle);
			}

			public Point3D Position
			{
				get { return new Point3D(position); }
			}

			public Point3D Angle
			{
				get { return new Point3D(angle); }
			}
		}

		/// <summary>
		/// A search filter as the service describes it. GetFilters gives a value list only to
		/// String filters and leaves null for Integer and Double ones. When a list is present, the
		/// constructor and the Values getter copy it.
		/// </summary>
		public class Filter
		{
			public enum Type
			{
				Integer,
				Double,
				String,
				Unknown
			}

			private string name;
			private List<string> values;
			private Type type;

			public Filter(string name, Type type, List<string> values)
			{
				this.name = name ?? throw new ArgumentNullException("name");
				this.type = type;
				this.values = (values != null) ? new List<string>(values) : null;
			}

			public string Name
			{
				get { return name; }
			}

			public Type FilterType
			{
				get { return type; }
			}

			public List<string> Values
			{
				get { return (values != null) ? new List<string>(values) : null; }
			}
		}

		public class Metadata
		{
			private string data_set_type;
			private int sensors_set;
			private CameraPos camera_pos;
			private CameraFOV camera_fov;
			private string camera_sensor;
			private double camera_focal_length;
			private string lidar_type;
			private string wind, fog, precipitation, time_of_day, orchard_type, fruit_type, fruit_color;

			/// <summary>
			/// With no source, every field gets a default: UNKNOWN for the type, sensor, lidar,
			/// time, orchard and fruit fields, NONE for wind, fog and precipitation, zero for the
			/// sensors set and the camera pose and view, and 5.0 for the focal length. With a
			/// source, the strings are shared and the camera pose and field of view are copied.
			/// </summary>
			public Metadata(Metadata source = null)
			{
				data_set_type = (source != null) ? source.data_set_type : "UNKNOWN";
				sensors_set = (source != null) ? source.sensors_set : 0;
				camera_pos = (source != null) ? new CameraPos(source.camera_pos) : new CameraPos(new Point3D(0.0, 0.0, 0.0), new Point3D(0.0, 0.0, 0.0));
				camera_fov = (source != null) ? new CameraFOV(source.camera_fov) : new CameraFOV(0.0, 0.0);
				camera_sensor = (source != null) ? source.camera_sensor : "UNKNOWN";
				camera_focal_length = (source != null) ? source.camera_focal_length : 5.0;
				lidar_type = (source != null) ? source.lidar_type : "UNKNOWN";
				wind = (source != null) ? source.wind : "NONE";
				fog = (source != null) ? source.fog : "NONE";
				precipitation = (source != null) ? source.precipitation : "NONE";
				time_of_day = (source != null) ? source.time_of_day : "UNKNOWN";
				orchard_type = (source != null) ? source.orchard_type : "UNKNOWN";
				fruit_type = (source != null) ? source.fruit_type : "UNKNOWN";
				fruit_color = (source != null) ? source.fruit_color : "UNKNOWN";
			}

			/// <summary>
			/// Strings are taken as given, nulls included. Only a null camera pose or field of view
			/// is replaced by zeros.
			/// </summary>
			public Metadata(string data_set_type, int sensors_set, CameraPos camera_pos, CameraFOV camera_fov, string camera_sensor, double camera_focal_length, string lidar_type, string wind, string fog, string precipitation, string time_of_day, string orchard_type, string fruit_type, string fruit_color)
			{
				this.data_set_type = data_set_type;
				this.sensors_set = sensors_set;
				this.camera_pos = (camera_pos != null) ? new CameraPos(camera_pos) : new CameraPos(new Point3D(0.0, 0.0, 0.0), new Point3D(0.0, 0.0, 0.0));
				this.camera_fov = (camera_fov != null) ? new CameraFOV(camera_fov): new CameraFOV(0.0, 0.0);
				this.camera_sensor = camera_sensor;
				this.camera_focal_length = camera_focal_length;
				this.lidar_type = lidar_type;
				this.wind = wind;
				this.fog = fog;
				this.precipitation = precipitation;
				this.time_of_day = time_of_day;
				this.orchard_type = orchard_type;
				this.fruit_type = fruit_type;
				this.fruit_color = fruit_color;
			}

			/// <summary>
			/// DataSetType and the seven condition properties below are the only ones with setters.
			/// They are exactly the fields UpdateMetadata sends, so camera, sensor and lidar values
			/// keep the values they were loaded with.
			/// </summary>
			public string DataSetType
			{
				get { return data_set_type; }
				set { data_set_type = value; }
			}

			public int SensorsSet
			{
				get { return sensors_set; }
			}

			public string CameraSensor
			{
				get { return camera_sensor; }
			}

			public double CameraFocalLength
			{
				get { return camera_focal_length; }
			}

			public string LidarType
			{
				get { return lidar_type; }
			}

            public string Wind
			{
				get { return wind; }
				set { wind = value; }
			}

			public string Fog
			{
				get { return fog; }
				set { fog = value; }
			}

			public string Precipitation
			{
				get { return precipitation; }
				set { precipitation = value; }
			}

			public string TimeOfDay
			{
				get { return time_of_day; }
				set { time_of_day = value; }
			}

			public string OrchardType
			{
				get { return orchard_type; }
				set { orchard_type = value; }
			}

			public string FruitType
			{
				get { return fruit_type; }
				set { fruit_type = value; }
			}

			public string FruitColor
			{
				get { return fruit_color; }
				set { fruit_color = value; }
			}

			public CameraPos CameraPos
			{
				get { return new CameraPos(camera_pos); }
			}

			public CameraFOV CameraFOV
			{
				get { return new CameraFOV(camera_fov); }
			}

		}

		/// <summary>
		/// One data set as fetched from the service: metadata, labels, image and point-cloud
		/// counts, a decoded image and a raw data buffer. PrepareEntry fills Image and Data after
		/// construction. The instance owns its bitmap and releases it in Dispose.
		/// </summary>
		public class Entry : IDisposable
		{
			private UInt32 entry_id;
			private Metadata metadata;
			private List<Label> labels;
			private UInt32 images, point_clouds;
			private Bitmap image;
			private byte[] data;


			/// <summary>
			/// Metadata is required and is stored as the same object. Labels are copied into a new
			/// list, and Data stays null until it is set.
			/// </summary>
			public Entry(UInt32 entry_id, Metadata metadata, List<Label> labels, UInt32 images, UInt32 point_clouds)
			{
				if (metadata == null) throw new ArgumentNullException("metadata");

				this.entry_id = entry_id;
				this.metadata = metadata;
				this.labels = (labels == null) ? new List<Label>() : new List<Label>(labels);
				this.images = images;
				this.point_clouds = point_clouds;
				this.image = null;
			}

			/// <summary>
			/// Used to hand entries across threads. The copy gets a new Metadata, a cloned bitmap
			/// and a copied byte array, but it shares the Label objects. Data must already be set,
			/// because ToArray throws on a null array.
			/// </summary>
			public Entry(Entry source)
			{
				if (source == null) throw new ArgumentNullException("source");

				entry_id = source.entry_id;
				metadata = new Metadata(source.metadata);
				labels = new List<Label>(source.labels);
				images = source.images;
				point_clouds = source.point_clouds;
				image = (source.image != null) ? source.image.Clone() as Bitmap : null;
				data = source.data.ToArray();
			}

			public void Dispose()
			{
				if (image != null) image.Dispose();
			}

			~Entry()
			{
				Dispose();
			}

			public UInt32 ID
			{
				get { return entry_id; }
			}

			public Metadata Metadata
			{
				get { return metadata; }
			}

			public List<Label> Labels
			{
				get { return new List<Label>(labels); }
			}

			public UInt32 Images
			{
				get { return images; }
			}

			public UInt32 PointClouds
			{
				get { return point_clouds; }
			}

			/// <summary>
			/// The getter returns the owned bitmap itself, and the setter stores a clone. The
			/// caller therefore keeps its own bitmap and must dispose it, as PrepareEntry does with
			/// using.
			/// </summary>
			public Bitmap Image
			{
				get { return image; }
				set
				{
					if (value == null) throw new ArgumentNullException("image");
					image = (Bitmap)value.Clone();
				}
			}

			/// <summary>
			/// Stores the array itself without copying it, and rejects null.
			/// </summary>
			public byte[] Data
			{
				get { return data; }
				set
				{
					if (value == null) throw new ArgumentNullException("data");
					data = value;
				}
			}
		}

		/// <summary>
		/// One queued call. Value carries the input, either an entry id or the raw bits of a
		/// double, and it also carries the GetExposureTime result. Setting Error either way takes
		/// the request out of Waiting, which is what Done tests.
		/// </summary>
		protected class ClientRequest
		{
			public enum Status
			{
				Waiting = 0,
				Done = 1,
				Error = 2
			}

			public enum Type
			{
				GetExposureTime,
				SetExposureTime,
				GetLatestSet,
				GetNewSet,
				GetSet,
				DeleteSet,
				UpdateMetadata,
				UpdateLabels,
				GetFilters,
				Reconnect,
                Search,
			}

			private Type type;
			private UInt64 value;
			private Status status;
			private UInt64 identifier;

			public ClientRequest(UInt64 identifier, Type type, UInt64 value)
			{
				this.type = type;
				this.value = value;
				this.identifier = identifier;
				this.status = Status.Waiting;
			}

			public Type RequestType
			{
				get { return type; }
			}

			public UInt64 Value
			{
				get { return value; }
				set { this.value = value; }
			}

			public UInt64 Identifier
			{
				get { return identifier; }
			}

			/// <summary>
			/// True records Error and false records Done. The worker assigns one of them after each
			/// attempt so that the polling caller sees Done.
			/// </summary>
			public bool Error
			{
				get { return status == Status.Error; }
				set { status = (value == true) ? Status.Error : Status.Done ; }
			}

			public bool Done
			{
				get { return (status == Status.Done || status == Status.Error); }
			}
		}

	    /// <summary>
	    /// An immutable point of three doubles. The copy constructor rejects null.
	    /// </summary>
	    public class RobotPoint
	    {
	        private double x, y, z;
	        public RobotPoint(double x, double y, double z)
	        {
	            this.x = x;
	            this.y = y;
	            this.z = z;
	        }

	        public RobotPoint(RobotPoint source)
	        {
	            if (source == null) throw new ArgumentNullException("source");
	            this.x = source.x;
	            this.y = source.y;
	            this.z = source.z;
	        }

	        public double X
	        {
	            get { return x; }
	        }

	        public double Y
	        {
	            get { return y; }
	        }

	        public double Z
	        {
	            get { return z; }
	        }
	    }

		/// <summary>
		/// The last request identifier handed out. It is incremented under access before each use,
		/// so the first request gets 1.
		/// </summary>
		private ulong id;
		/// <summary>
		/// Cleared by Dispose or by a failed thread start. Once it is false, ProcessRequest throws
		/// at its next poll, and the worker exits as soon as the request list is empty.
		/// </summary>
		private bool enabled;
		private static ClientThread instance = null;
		private bool usePalette = true;
		private bool yoloSize = false;
		private static readonly object access = new object();
		// The worker keeps one entry, so the calls that read it take turns: each copies its own.
		private static readonly object entryAccess = new object();
		private ServiceClient client;
		private List<ClientRequest> requests;
		private Entry entry;
		/// <summary>
		/// Handoff fields shared with the worker under access. A non-null search, labels or
		/// metadata means an operation is still pending, and the worker sets it back to null after
		/// trying. Filters and found hold the latest results until they are overwritten.
		/// </summary>
		private List<Filter> filters;
		private List<Filter> search;
        private List<Label> labels;
        private Metadata metadata;
		private List<UInt32> found;
        private RobotPoint robotPoint;

		private Thread thread;

		/// <summary>
		/// The worker starts when the instance is created, so the first read of Instance is enough
		/// for requests to be serviced.
		/// </summary>
		private ClientThread()
		{
			id = 0;

			enabled = true;
			client = new ServiceClient();
			requests = new List<ClientRequest>();

			try
			{
				thread = new Thread(() =>
				{
					for(;;)
					{
						// The whole batch runs while access is held, network calls included.
						// Callers polling in ProcessRequest, the locked properties and Instance
						// all wait until the batch ends.
						lock (access)
						{
							if (requests.Count > 0)
							{
								foreach (ClientRequest request in requests)
								{
									if (!request.Done)
									{
										switch (request.RequestType)
										{
											// If the new client cannot be built, the existing one
											// stays in use. Otherwise the new client replaces it
											// for all later requests.
											case ClientRequest.Type.Reconnect:
												try
												{
													ServiceClient client = new ServiceClient();
													request.Error = false;
													this.client = client;
												}
												catch
												{
													request.Error = true;
												}
												break;

											// The result's bytes are carried unchanged in Value,
											// and the public GetExposureTime reads them back as a
											// double.
											case ClientRequest.Type.GetExposureTime:
												try
												{
													var value = BitConverter.GetBytes(client.GetExposureTime().Result);
													request.Value = BitConverter.ToUInt64(value, 0);
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											case ClientRequest.Type.SetExposureTime:
												try
												{
													var value = BitConverter.GetBytes(request.Value);
													client.SetExposureTime(BitConverter.ToDouble(value, 0)).Wait();
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											// Maps the service's type tags: str becomes String
											// with its values copied, int becomes Integer, num
											// becomes Double, and any other tag becomes Unknown.
											// filters is replaced by a new list only after the
											// service call has returned.
											case ClientRequest.Type.GetFilters:
												try
												{
													ServiceClient.Filter[] _filters = client.GetFilters().Result;
													filters = new List<Filter>();
													foreach(ServiceClient.Filter _filter in _filters)
													{
														string name = _filter.name;
														Filter.Type type = Filter.Type.Unknown;
														List<string> values = null;
														if (_filter.type == "str")
														{
															type = Filter.Type.String;
															values = new List<string>();
															foreach(string value in _filter.values)
															{
																values.Add(value);
															}
														}
														else if (_filter.type == "int")
														{
															type = Filter.Type.Integer;
														}
														else if (_filter.type == "num")
														{
															type = Filter.Type.Double;
														}
														filters.Add(new Filter(name, type, values));
													}
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											case ClientRequest.Type.Search:
												// A Search request with no waiting filters fails at
												// once.
												if (search == null)
												{
													request.Error = true;
												}
												else
												{
													try
													{
														ServiceClient.Filter[] _filters = null;
														if (search != null)
														{
															_filters = new ServiceClient.Filter[search.Count];
															for (int i = 0; i < search.Count; i++)
															{
																_filters[i] = new ServiceClient.Filter();
																_filters[i].name = search[i].Name;
																// Only String filters get a type and values here.
																// Any other filter is sent with just its name.
																if (search[i].FilterType == Filter.Type.String)
																{
																	_filters[i].type = "str";
																	_filters[i].values = new string[search[i].Values.Count];
																	for (int t = 0; t < search[i].Values.Count; t++)
																	{
																		_filters[i].values[t] = search[i].Values[t];
																	}
																}
															}
														}
														found = new List<UInt32>(client.Find(_filters).Result);
														request.Error = false;
													}
													catch
													{
														request.Error = true;
                                                    }
													// Cleared whether the call succeeded or not, so the
													// next Search call is accepted.
													search = null;
                                                }
												break;

											// Sends the data-set type and the seven condition
											// fields for the entry whose id is in Value.
											// Afterwards metadata is cleared, whether the call
											// succeeded or failed, so another update can be
											// queued.
											case ClientRequest.Type.UpdateMetadata:
												if (metadata == null)
												{
													request.Error = true;
												}
												else
												{
													try
													{
														ServiceClient.Metadata _metadata = new ServiceClient.Metadata();
														_metadata.data_set_type = metadata.DataSetType;
														_metadata.wind = metadata.Wind;
														_metadata.fog = metadata.Fog;
														_metadata.precipitation = metadata.Precipitation;
														_metadata.time_of_day = metadata.TimeOfDay;
														_metadata.orchard_type = metadata.OrchardType;
														_metadata.fruit_type = metadata.FruitType;
														_metadata.fruit_color = metadata.FruitColor;
														client.UpdateMetadata((uint)request.Value, _metadata).Wait();
														request.Error = false;
													}
													catch
													{
														request.Error = true;
													}
													metadata = null;
                                                }
												break;

											case ClientRequest.Type.UpdateLabels:
												if (labels == null)
												{
													request.Error = true;
												}
												else
												{
													try
													{
                                                        // Each label is flattened: the position into x, y
                                                        // and z, the size into width, height and depth, and
                                                        // each vector into its x and y components.
                                                        ServiceClient.Label[] list = new ServiceClient.Label[labels.Count];
														for(int i = 0; i < labels.Count; i++)
														{
															list[i] = new ServiceClient.Label();
															list[i].id = labels[i].ID;
															list[i].caption = labels[i].Caption;
															list[i].x = labels[i].Position.X;
															list[i].y = labels[i].Position.Y;
															list[i].z = labels[i].Position.Z;
															list[i].width = labels[i].Size.X;
															list[i].height = labels[i].Size.Y;
															list[i].depth = labels[i].Size.Z;
															list[i].vin_ax = labels[i].VecIn.X;
															list[i].vin_ay = labels[i].VecIn.Y;
															list[i].vout_ax = labels[i].VecOut.X;
															list[i].vout_ay = labels[i].VecOut.Y;
														}
														client.UpdateLabels((uint)request.Value, list).Wait();
														request.Error = false;
													}
													catch
													{
														request.Error = true;
													}
													labels = null;
                                                }
												break;

											// DeleteSet, GetSet, GetNewSet and GetLatestSet all
											// replace entry through PrepareEntry. If the call or
											// PrepareEntry throws, entry keeps its previous value.
											case ClientRequest.Type.DeleteSet:
												try
												{
													entry = PrepareEntry(client.Delete((uint) request.Value).Result, client);
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											case ClientRequest.Type.GetSet:
												try
												{
													entry = PrepareEntry(client.Get((uint)request.Value).Result, client);
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											case ClientRequest.Type.GetNewSet:
												try
												{
													entry = PrepareEntry(client.GetNew().Result, client);
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;

											case ClientRequest.Type.GetLatestSet:
												try
												{
													entry = PrepareEntry(client.GetLast().Result, client);
													request.Error = false;
												}
												catch
												{
													request.Error = true;
												}
												break;
										}
									}
								}
								// This continue skips the sleep. Done requests stay in the list
								// until their callers remove them, so while the list is not empty
								// the worker loops again at once and runs only the requests still
								// waiting.
								continue;
							}
							else if (!enabled) break;
						}
						// Reached only when the list is empty and enabled is still true.
						Thread.Sleep(500);
					}
				});
				thread.Start();
			}
			catch
			{
				// If the thread cannot be created or started, enabled is cleared. Dispose then
				// returns early, and every request fails with the stopped message.
				enabled = false;
			}
		}

		/// <summary>
		/// Runs on the worker inside the access lock, so it reads usePalette and yoloSize directly.
		/// It builds the local entry, fetches image 0 and data 0 for it, and only then disposes the
		/// entry it replaces. Callers only ever receive copies, so their bitmaps are not affected.
		/// </summary>
		private Entry PrepareEntry(ServiceClient.Entry entry, ServiceClient client)
		{
			List<Label> labels = new List<Label>();
			foreach(ServiceClient.Label label in entry.labels)
			{
				labels.Add(new Label(label.id, label.caption, new Point3D(label.x, label.y, label.z), new Point3D(label.width, label.height, label.depth), new Point2D(label.vin_ax, label.vin_ay), new Point2D(label.vout_ax, label.vout_ay)));
			}
			// The service supplies only two camera angles, so the third angle component is set to
			// 0.0.
			Entry _entry = new Entry(entry.entry_id, new Metadata(entry.metadata.data_set_type, entry.metadata.sensors_set, new CameraPos(new Point3D(entry.metadata.camera_pos.x, entry.metadata.camera_pos.y, entry.metadata.camera_pos.z), new Point3D(entry.metadata.camera_pos.angle_x, entry.metadata.camera_pos.angle_y, 0.0)), new CameraFOV(entry.metadata.camera_fov.horizontal, entry.metadata.camera_fov.vertical), entry.metadata.camera_sensor, entry.metadata.camera_focal_length, entry.metadata.lidar_type, entry.metadata.wind, entry.metadata.fog, entry.metadata.precipitation, entry.metadata.time_of_day, entry.metadata.orchard_type, entry.metadata.fruit_type, entry.metadata.fruit_color), labels, entry.images, entry.point_clouds);

			// The Image setter stores a clone, so the fetched bitmap can be disposed right away.
			using (Bitmap image = client.GetImage(_entry.ID, 0, yoloSize).Result) _entry.Image = image;
			_entry.Data = client.GetData(_entry.ID, 0, usePalette).Result;

			// The new entry is complete, so the one it replaces is released.
			if (this.entry != null) this.entry.Dispose();
			return _entry;
		}

		/// <summary>
		/// Takes effect from the next fetched entry, because PrepareEntry passes it to GetData.
		/// Setting it waits while a batch is running, because the worker holds access.
		/// </summary>
		public bool UsePalette
		{
			get { lock (access) return usePalette; }
			set { lock (access) usePalette = value; }
		}

		/// <summary>
		/// PrepareEntry passes this to GetImage for the next fetched entry.
		/// </summary>
		public bool YoloSize
		{
			get { lock (access) return yoloSize; }
			set { lock (access) yoloSize = value; }
		}

		/// <summary>
		/// Creates the single instance and its worker on the first read. The lock makes concurrent
		/// first reads return the same object.
		/// </summary>
		public static ClientThread Instance
		{
			get
			{
				lock(access)
				{
					if (instance == null) instance = new ClientThread();

					return instance;
				}
			}
		}


		/// <summary>
		/// Only the first call clears enabled and stops the worker; later calls return at once.
		/// </summary>
		public void Dispose()
		{
			lock (access)
			{
				if (!enabled) return;

				enabled = false;
			}

			// Join returns only when the worker finds an empty list. Each caller still waiting in
			// ProcessRequest removes its own request and throws once it sees enabled false, and
			// that empties the list.
			thread.Join();

			// The worker's last entry is released only after the thread has exited, so the worker
			// can no longer replace or read it.
			if (entry != null) entry.Dispose();
		}

		~ClientThread()
		{
			Dispose();
		}

		/// <summary>
		/// Queues a request and blocks the caller, polling every 10 ms, until the worker finishes
		/// it. It returns the request's final Value. It throws "Operation cannot be performed" if
		/// the worker recorded an error, without keeping the cause, and "Client thread has been
		/// stopped" once Dispose has run. The request is removed from the list on every exit.
		/// </summary>
		private UInt64 ProcessRequest(ClientRequest.Type type, UInt64 value)
		{
			UInt64 identifier;
			lock (access)
			{
				id++;
				identifier = id;
				requests.Add(new ClientRequest(identifier, type, value));
			}

			UInt64 result = 0;
			bool found = false;

			while (true)
			{
				Thread.Sleep(10);

				lock(access)
				{
					// Checked on every poll. A caller still waiting when Dispose runs removes its
					// request and throws, even if the worker had already finished it.
					if (!enabled)
					{
						requests.RemoveAll(request => request.Identifier == identifier);
						throw new Exception("Client thread has been stopped");
					}

					for(int i = 0; i < requests.Count; i++)
					{
						if (requests[i].Identifier == identifier)
						{
							// The request is still waiting, so the scan ends and polling
							// continues.
							if (!requests[i].Done) break;

							bool error = requests[i].Error;
							UInt64 requestValue = requests[i].Value;
							requests.RemoveAt(i);

							if (error) throw new Exception("Operation cannot be performed");

							result = requestValue;
							found = true;
							break;
                        }
					}
				}
				if (found) break;
			}

			return result;
		}

		public double GetExposureTime()
		{
			// Turns the UInt64 bits that the worker stored back into the double the service
			// returned.
			return BitConverter.ToDouble(BitConverter.GetBytes(ProcessRequest(ClientRequest.Type.GetExposureTime, 0)), 0);
		}

		public void SetExposureTime(double value)
		{
			// The double travels as its raw bits, and the worker turns them back into a double
			// before calling the service. For example, 1.0 goes as 0x3FF0000000000000.
			byte[] buffer = BitConverter.GetBytes(value);
			ProcessRequest(ClientRequest.Type.SetExposureTime, BitConverter.ToUInt64(buffer, 0));
		}

		/// <summary>
		/// Returns a new list holding the filter objects that the worker has just stored.
		/// </summary>
		public List<Filter> GetFilters()
		{
			ProcessRequest(ClientRequest.Type.GetFilters, 0);
			lock (access)
			{
				return new List<Filter>(filters);
			}
		}

		/// <summary>
		/// Only one search may be waiting at a time, so a second concurrent call throws instead of
		/// overwriting the filters. A null list makes the List constructor throw before anything is
		/// stored.
		/// </summary>
		public List<UInt32> Search(List<Filter> filters)
		{
			lock (access)
			{
				if (search != null) throw new Exception("Search operation in progress");

				search = new List<Filter>(filters);
			}

			ProcessRequest(ClientRequest.Type.Search, 0);
			lock (access)
			{
				return new List<UInt32>(found);
			}
		}

		/// <summary>
		/// The id travels in Value. The copy made under access belongs to the caller to dispose and
		/// does not depend on the worker's entry, which the next fetch disposes.
		/// </summary>
		public Entry Get(UInt32 id)
		{
			lock (entryAccess)
			{
				ProcessRequest(ClientRequest.Type.GetSet, id);
				lock (access)
				{
					return new Entry(entry);
				}
			}
		}

		/// <summary>
		/// The list is copied before it is handed to the worker, so later changes by the caller are
		/// not sent. A second update while one is waiting throws.
		/// </summary>
		public void UpdateLabels(UInt32 id, List<Label> labels)
		{
			lock (access)
			{
				if (this.labels != null) throw new Exception("Update operation in progress");

				this.labels = new List<Label>(labels);
            }
			ProcessRequest(ClientRequest.Type.UpdateLabels, id);
		}

		/// <summary>
		/// Stores a copy of the metadata made with the copy constructor. Only its settable fields
		/// reach the service.
		/// </summary>
		public void UpdateMetadata(UInt32 id, Metadata metadata)
		{
			lock (access)
			{
				if (this.metadata != null) throw new Exception("Update operation in progress");

				this.metadata = new Metadata(metadata);
			}
			ProcessRequest(ClientRequest.Type.UpdateMetadata, id);
		}

		/// <summary>
		/// Returns a copy of the entry that the service hands back for the deletion.
		/// </summary>
		public Entry Delete(uint id)
		{
			lock (entryAccess)
			{
				ProcessRequest(ClientRequest.Type.DeleteSet, id);
				lock (access)
				{
					return new Entry(entry);
				}
			}
		}

		public Entry GetNew()
		{
			lock (entryAccess)
			{
				ProcessRequest(ClientRequest.Type.GetNewSet, 0);
				lock (access)
				{
					return new Entry(entry);
				}
			}
		}

		public Entry GetLatest()
		{
			lock (entryAccess)
			{
				ProcessRequest(ClientRequest.Type.GetLatestSet, 0);
				lock (access)
				{
					return new Entry(entry);
				}
			}
		}

		/// <summary>
		/// Blocks until the worker has tried to build a new ServiceClient. A failure throws and
		/// leaves the old client in use.
		/// </summary>
		public void Reconnect()
		{
			ProcessRequest(ClientRequest.Type.Reconnect, 0);
        }
	}
}
