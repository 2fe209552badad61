/*
 * Holds route identifiers, namely system and subsystem numbers plus branch, company and OspfName
 * strings, as settable properties that store values as given, with no validation or other logic.
 */
namespace TORREBEX.Communication
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public class SubRouteInfo
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int systemNo;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int subSystemNo;
        private string branchNo;
        private string companyNo;
        private string ospfName;

        /// <summary>
        /// There is no range check, so negative or zero numbers are accepted.
        /// </summary>
        public int SystemNo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.systemNo;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.systemNo = value;
            }
        }

        public int SubSystemNo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.subSystemNo;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.subSystemNo = value;
            }
        }

        public string BranchNo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.branchNo;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.branchNo = value;
            }
        }

        public string CompanyNo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.companyNo;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.companyNo = value;
            }
        }

        public string OspfName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.ospfName;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.ospfName = value;
            }
        }

        /// <summary>
        /// The strings start empty rather than null, so on a fresh instance BranchNo, CompanyNo and
        /// OspfName can be used with string methods without a null check. SystemNo and SubSystemNo
        /// keep their default of 0. Assigning null through a setter is still allowed and brings
        /// back the null case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SubRouteInfo()
        {
            this.branchNo = string.Empty;
            this.companyNo = string.Empty;
            this.ospfName = string.Empty;
        }
    }
}
