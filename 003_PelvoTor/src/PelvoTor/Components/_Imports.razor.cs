#pragma warning disable 1591

namespace PelvoTor.Components
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components.Web.Virtualization;
    using global::Microsoft.JSInterop;
    using PelvoTor;
    using PelvoTor.Components;
    using PelvoTor.Components.Layout;
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
#pragma warning restore 1591
