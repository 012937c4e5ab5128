/*
 * Tracks the pointer position and the movement since the previous sample, together with two button
 * flags that the caller sets. Calling Zero at the start of a drag makes the next Update measure
 * from that point instead of from an old position.
 */
using System.Windows;

namespace DNN3DSelect
{
    public class MouseStatus
    {
        Point position;
        Point delta;

        bool left;
        bool right;


        /// <summary>
        /// The delta is the new position minus the stored one; for example, stored (10,10) and
        /// Update((13,8)) give a delta of (3,-2).
        /// </summary>
        public void Update(Point position)
        {
            this.delta.X = position.X - this.position.X;
            this.delta.Y = position.Y - this.position.Y;

            this.position = position;
        }


        /// <summary>
        /// Clears the delta and sets the reference point without reporting any movement.
        /// </summary>
        public void Zero(Point position)
        {
            this.delta = new Point(0.0, 0.0);
            this.position = position;
        }


        public Point Delta
        {
            get
            {
                return this.delta;
            }
        }

        public Point Position
        {
            get
            {
                return this.position;
            }
        }


        public bool LeftButton
        {
            get
            {
                return this.left;
            }
            set
            {
                this.left = value;
            }
        }

        public bool RightButton
        {
            get
            {
                return this.right;
            }
            set
            {
                this.right = value;
            }
        }
    }
}
