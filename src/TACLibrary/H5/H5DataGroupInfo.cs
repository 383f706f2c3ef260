/*
 * Mutable node of the tree GenericH5Reader builds: member name, full path, object type as text and
 * child nodes; Children starts empty and has a private setter.
 */
using System.Collections.Generic;

namespace TACLibrary.H5
{
    public class H5DataGroupInfo
    {
        public string Name
        {
            get;
            set;
        }

        public string Location
        {
            get;
            set;
        }

        public string TypeInString
        {
            get;
            set;
        }

        public List<H5DataGroupInfo> Children
        {
            get;
            private set;
        }

        public H5DataGroupInfo()
        {
            Children = new List<H5DataGroupInfo>();
        }
    }
}
