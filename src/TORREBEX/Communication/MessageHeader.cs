/*
 * Holds the routing fields for an outgoing message: function, system, subsystem, branch and
 * company numbers, a name string, and an open map of extra fields keyed by integer. Every number
 * starts at -1 and the name at null. The session code copies a field onto the wire message only
 * when it is above zero or non-empty, so these defaults act as "unset". Clone gives a separate
 * header that can be changed without touching this one.
 */
using System.Collections.Generic;

namespace TORREBEX.Communication
{
    public class MessageHeader
    {
        private long functionNo;

        private int systemNo;

        private int subsystemNo;

        private int branchNo;

        private int companyNo;

        private string ospfName;

        /// <summary>
        /// Created lazily by the OtherHeaders getter, so it stays null until first read or
        /// assigned. Clone tests the field rather than the property, so cloning a header with no
        /// extra fields does not create an empty map.
        /// </summary>
        private Dictionary<int, object> otherHeaders;

        public MessageHeader()
        {
            this.branchNo = -1;
            this.companyNo = -1;
            this.functionNo = -1;
            this.systemNo = -1;
            this.subsystemNo = -1;
            this.ospfName = null;
        }

        public long FunctionNo 
        { 
            get 
            { 
                return functionNo; 
            } 
            set 
            { 
                functionNo = value; 
            } 
        }

        public int SystemNo
        {
            get 
            { 
                return systemNo; 
            } 
            set 
            { 
                systemNo = value; 
            }
        }

        public int SubSystemNo 
        { 
            get 
            { 
                return subsystemNo; 
            } 
            set 
            { 
                subsystemNo = value; 
            }
        }

        public int BranchNo 
        { 
            get 
            { 
                return branchNo; 
            } 
            set 
            { 
                branchNo = value; 
            }
        }

        public int CompanyNo 
        { 
            get 
            {
                return companyNo; 
            } 
            set 
            { 
                companyNo = value; 
            }
        }

        public string OspfName 
        { 
            get 
            {
                return ospfName;
            } 
            set 
            { 
                ospfName = value; 
            }
        }

        public Dictionary<int, object> OtherHeaders
        {
            get 
            {
                if (otherHeaders == null) 
                    otherHeaders = new Dictionary<int, object>();
                return otherHeaders; 
            }
            set
            {
                otherHeaders = value; 
            }
        }

        public MessageHeader Clone()
        {
            MessageHeader header = new MessageHeader();
            header.FunctionNo = this.FunctionNo;
            header.SystemNo = this.SystemNo;
            header.SubSystemNo = this.SubSystemNo;
            header.BranchNo = this.BranchNo;
            header.CompanyNo = this.CompanyNo;
            // A null or empty name leaves the copy's name at its default null, so an empty string
            // is not carried over.
            if (!string.IsNullOrEmpty(OspfName))
                header.OspfName = string.Copy(OspfName);
            // Entries are added through the copy's OtherHeaders getter, which creates its map on
            // the first add. The value objects themselves are put in as they are, not cloned.
            if (otherHeaders != null)
            {
                foreach (var key in otherHeaders.Keys)
                {
                    header.OtherHeaders.Add(key,this.OtherHeaders[key]);
                }
            }
            return header;
        }
    }
}
