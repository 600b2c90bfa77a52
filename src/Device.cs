/*
 * Plain data holder for one enumerated device. Each read-only property returns a public field of
 * the same meaning, so whatever builds the object assigns the fields directly.
 */
namespace FlashBurner
{
    public class Device
    {
        public string Path
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// FriendlyPath and Path are backed by separate fields; nothing here derives one from the
        /// other.
        /// </summary>
        public string FriendlyPath
        {
            get
            {
                return _friendlyPath;
            }
        }

		public string Description
		{
			get
			{
				return _description;
			}
		}

		public string Class
		{
			get
			{
				return _class;
			}
		}

		public string ClassGuid
		{
			get
			{
				return _classGuid;
			}
		}

		public string ParentPath
		{
			get
			{
				return _parentPath;
			}
		}

        public string FriendlyName
        {
            get
            {
                return _friendlyName;
            }
        }
        public string _path;

        public string _description;

        public string _class;

        public string _classGuid;

        public string _parentPath;

        public string _friendlyName;

        public string _friendlyPath;

        public int _index;
    }
}
