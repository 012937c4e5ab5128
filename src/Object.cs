/*
 * Label and Object describe a labelled box that can be written out as JSON. Object holds a 3D
 * position and size plus two 2D vectors; its constructors and setters build new Point3D and
 * Point2D instances from the values they are given. Dump writes all fields as a JSON object and
 * nests the label's own Dump output.
 */
using System;
using System.Globalization;
using System.Web;

namespace DNN3DSelect
{



    public class Label
    {
        int id;
        string text;



        /// <summary>
        /// An id of -1 is the default when none is given.
        /// </summary>
        public Label(string text, int id = -1)
        {
            this.text = text;
            this.id = id;
        }

        public Label(Label label)
        {
            if (label == null)
                throw new ArgumentNullException("label");

            this.text = label.text;
            this.id = label.id;
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }

        public int ID
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }


        /// <summary>
        /// Writes the text between quotes, escaped as a JSON string.
        /// </summary>
        public string Dump()
        {
            // Example: text a"b with id 3 gives {"text":"a\"b","id":3}.
            return "{\"text\":\"" + HttpUtility.JavaScriptStringEncode(this.text) + "\",\"id\":" + this.id.ToString() + "}";
        }
    }




    public class Object
    {
        Label label;
        Point3D position;
        Point3D size;
        Point2D vec_in;
        Point2D vec_out;

        /// <summary>
        /// Null points become zero points. The label is always created, even when label_txt is
        /// null.
        /// </summary>
        public Object(Point3D position, Point3D size, Point2D vec_in = null, Point2D vec_out = null, string label_txt = null, int label_id = -1)
        {
            this.label = new Label(label_txt, label_id);

            if (position == null)
                this.position = new Point3D(0.0, 0.0, 0.0);
            else
                this.position = new Point3D(position);

            if (size == null)
                this.size = new Point3D(0.0, 0.0, 0.0);
            else
                this.size = new Point3D(size);

            if (vec_in == null)
                this.vec_in = new Point2D(0.0, 0.0);
            else
                this.vec_in = new Point2D(vec_in);

            if (vec_out == null)
                this.vec_out = new Point2D(0.0, 0.0);
            else
                this.vec_out = new Point2D(vec_out);
        }

        public Object(Object source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // Builds a new Label and new point instances from the source's values.
            this.label = new Label(source.label);

            this.position = new Point3D(source.position);
            this.size = new Point3D(source.size);

            this.vec_in = new Point2D(source.vec_in);
            this.vec_out = new Point2D(source.vec_out);
        }




        public Point2D VectorIn
        {
            get
            {
                return this.vec_in;
            }
            set
            {
                this.vec_in = new Point2D(value);
            }
        }
        public Point2D VectorOut
        {
            get
            {
                return this.vec_out;
            }
            set
            {
                this.vec_out = new Point2D(value);
            }
        }
        public Label Label
        {
            get
            {
                return this.label;
            }
        }
        public Point3D Position
        {
            get
            {
                return this.position;
            }
            set
            {
                this.position = new Point3D(value);
            }
        }
        public Point3D Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = new Point3D(value);
            }
        }

        /// <summary>
        /// Turns a negative width or height into a positive one and moves the origin to match. For
        /// example, position.X 5 with size.X -3 becomes position.X 2 with size.X 3. Depth (Z) is
        /// not adjusted.
        /// </summary>
        public void Fix()
        {
            if(this.size.X < 0.0)
            {
                this.position.X += this.size.X;
                this.size.X = -this.size.X;
            }

            if (this.size.Y < 0.0)
            {
                this.position.Y += this.size.Y;
                this.size.Y = -this.size.Y;
            }
        }


        public string Dump()
        {
            // Numbers use the invariant culture, so '.' is always the decimal separator in the
            // output.
            return "{\"label\":" + this.label.Dump() + 
                ",\"x\":" + this.position.X.ToString(CultureInfo.InvariantCulture) + ",\"y\":" + this.position.Y.ToString(CultureInfo.InvariantCulture) + ",\"z\":" + this.position.Z.ToString(CultureInfo.InvariantCulture) +
                ",\"width\":" + this.size.X.ToString(CultureInfo.InvariantCulture) + ",\"height\":" + this.size.Y.ToString(CultureInfo.InvariantCulture) + ",\"depth\":" + this.size.Z.ToString(CultureInfo.InvariantCulture) +
                ",\"vin_ax\":" + this.vec_in.X.ToString(CultureInfo.InvariantCulture) + ",\"vin_ay\":" + this.vec_in.Y.ToString(CultureInfo.InvariantCulture) +
                ",\"vout_ax\":" + this.vec_out.X.ToString(CultureInfo.InvariantCulture) + ",\"vout_ay\":" + this.vec_out.Y.ToString(CultureInfo.InvariantCulture) +
                "}";
        }
    }
}
