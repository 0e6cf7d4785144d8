/*
 * Holds the state of the settings page: the loaded settings object, flags for saving, for testing
 * the connection and licence, and for loading, the bonus-rate edit modal's working values, the
 * courier group being edited, and the logo size limit. The nested attribute gives the page
 * interactive server rendering.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PelvoTor.Data;
using PelvoTor.Services;
using BradeZo;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace PelvoTor.Components.Pages
{
    [Authorize(Policy = "settings")]
    [Route("/settings")]
    [InteractiveServerRenderMode]
    public partial class Settings : ComponentBase, IDisposable
    {
        /// <summary>
        /// Starts as a default instance, so the field is never null.
        /// </summary>
        private AppSettings settings = new();
        private bool isSaving = false;
        private bool isTestingConnection = false;
        private bool isTestingLicense = false;
        private bool isLoadingStatuses = false;
        private bool saveSuccess = false;
        private bool testSuccess = false;
        private bool licenseSuccess = false;

        // Cancellation support
        private CancellationTokenSource? _cancellationTokenSource;
        private DateTime? kpiLastSaved;
        private bool showRateSaveConfirm;

        // Bonus rate history — edit modal
        private bool showRateEditModal;
        private BonusRateHistory? editingRateEntry;
        /// <summary>
        /// Defaults to the current local date at midnight.
        /// </summary>
        private DateTime editEffectiveFrom = DateTime.Today;
        private decimal editNormaP, editNormaK;
        private decimal editPBO, editPBI, editPBKg;
        private decimal editPkBO, editPkBI, editPkBKg;
        private string? editNote;

        // Courier groups — edit modal
        private CourierGroup? editingGroup;

        // ── Lazy shipment loading state ──
        private bool isLoadingShipments;

        // ── Logo upload state ──
        private string? logoUploadError;
        /// <summary>
        /// 256 × 1024 = 262,144 bytes.
        /// </summary>
        private const long MaxLogoBytes = 256 * 1024; // 256 KB

        /// <summary>
        /// Applying it as [InteractiveServerRenderMode] selects RenderMode.InteractiveServer for
        /// the page.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
