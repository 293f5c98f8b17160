using Newtonsoft.Json;
using System.Collections.Generic;

namespace PriviTro
{
    /*!{json}!*/
    public class JsonPlayListItem
    {
        public string id;
        public string filename;
        /// <summary>
        /// Sizes and received counts are longs so large files fit.
        /// </summary>
        public long size;
        /// <summary>
        /// Numeric local status code.
        /// </summary>
        public int localStatus;
        public string error;
        public long bytesReceived;
    }

    /*!{json}!*/
    public class JsonPlayList
    {
        //we will need this for broswer to display
        public string filename;
        public List<JsonPlayListItem> items;
        /// <summary>
        /// Items are referenced by id, not by position.
        /// </summary>
        public string currentItemID;
        public string upNextItemID;
    }

    /*!{json}!*/
    public class PlayListOp
    {
        /*
         * This class defines the parameters for manipulating a playlist in the MyDrive application.
         * 
         * "op" = Represents the operation to be performed on the playlist. 
         * Options include appending the current file, appending a new file that already exists, 
         * deleting a file at a specific index, or saving the playlist for future use.
         * 
         * "index" = position-  Specifies the position variable for the operation, 
         * such as the index to delete, insert, append, or retrieve a file.
         * 
         * "toIndex" = Used for operations that require a target index or position, such as inserting a file at a specific index.
         * 
         * "name" = Indicates the name of the playlist to load, providing an identifier for the playlist file.
         */

        public string op;

        /// <summary>
        /// Identifies who asked for the operation.
        /// </summary>
        public string requestor;

        /* If it's a name we might find it by name, otherwise just by index */
        public int index;

        /// <summary>
        /// Used only by operations that need a destination position.
        /// </summary>
        public int toIndex;

        public string name;

        /// <summary>
        /// Item carried along with the operation.
        /// </summary>
        public JsonPlayListItem item;
    }
}
