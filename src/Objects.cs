/*
 * Keeps an ordered list of elements with one selected position and notifies registered callbacks
 * after changes. Add, Clone and DeleteSelected each change the list or selection first and then
 * call InvokeHandlers, so listeners see the new state. The selection index stays between -1 and
 * Count - 1, and it is -1 only when the list is empty; the constructors, Add and the clamping
 * SelectedIndex setter all keep this rule.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DNN3DSelect
{
    public class Objects
    {
        protected List<Object> objects;
        protected int selected;
        protected List<EventHandler> eventHandlers = new List<EventHandler>();

        public delegate void EventHandler(object sender);

        public Objects(List<Object> objects = null)
        {
            this.objects = new List<Object>();
            if (objects != null)
            {
                foreach (Object obj in objects)
                {
                    this.objects.Add(obj);
                }
            }
            selected = this.objects.Count - 1;
        }

        public Objects(Objects objects)
        {
            this.objects = new List<Object>();
            foreach (Object obj in objects.objects)
            {
                this.objects.Add(obj);
            }
            selected = this.objects.Count - 1;
            InvokeHandlers();
        }

        public string Checksum
        {
            get
            {
                // Joins each element's Label.Dump() into a string such as [a,b] and returns its
                // MD5 as 32 uppercase hex digits without dashes, so equal label sequences in equal
                // order give equal checksums.
                string checksum;
                string list = "[";
                bool first = true;
                foreach (Object o in objects)
                {
                    if (first)
                        first = false;
                    else
                        list += ",";
                    list += o.Label.Dump();
                }
                list += "]";
                using (var md5 = MD5.Create())
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(list);
                    checksum = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
                }
                return checksum;
            }
        }

        public void InvokeHandlers()
        {
            // Handlers run in registration order, and a handler added twice runs twice.
            foreach (EventHandler handler in eventHandlers)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Replaces the contents with the given collection's elements (the same references, not
        /// copies), keeps the registered handlers and selects the last element; null leaves the
        /// collection empty with selection -1.
        /// </summary>
        public void Clone(Objects objects = null)
        {
            this.objects = new List<Object>();
            if (objects != null)
            {
                foreach (Object obj in objects.objects)
                {
                    this.objects.Add(obj);
                }
            }
            selected = this.objects.Count - 1;
            InvokeHandlers();
        }

        public void Add(Object element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            objects.Add(element);
            selected = objects.Count - 1;
            InvokeHandlers();
        }

        public bool Empty()
        {
            return objects.Count == 0;
        }

        public List<Object> All
        {
            get
            {
                // Returns a fresh list, so callers can add or remove entries without changing this
                // collection, though the elements themselves are shared.
                List<Object> all = new List<Object>();
                foreach (Object element in objects)
                {
                    all.Add(element);
                }
                return all;
            }
        }

        /// <summary>
        /// Removes the selected object, if any, and selects the one before it, else the first; with
        /// no objects left the selection is -1.
        /// </summary>
        public void DeleteSelected()
        {
            if (objects.Count > 0 && selected >= 0)
            {
                objects.RemoveAt(selected);
            }
            // Example: with 3 elements and selected 0, one is removed and -1 is clamped by the
            // setter to 0; with selected 2, the index becomes 1.
            SelectedIndex = selected - 1;
            InvokeHandlers();
        }

        public Object Selected
        {
            get {
                if (selected < 0)
                {
                    return null;
                }
                return objects[selected];
            }
        }

        public int SelectedIndex
        {
            get { return selected; }
            set {
                // Out-of-range values are clamped: with 4 elements, 7 becomes 3 and -2 becomes 0;
                // with no elements every value gives -1. Setting the index does not notify
                // handlers.
                selected = value < 0 ?
                    (objects.Count == 0 ? -1 : 0) :
                    (value > objects.Count - 1 ? objects.Count - 1 : value);
            }
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public void AddEventHandler(EventHandler handler)
        {
            eventHandlers.Add(handler);
        }
    }
}
