/*
 * Code-behind for a Blazor settings page that loads one AppSettings row (or an in-memory default
 * when the table is empty), fills status and field pickers from the Sellasist API, and lets the
 * user edit status lists, product groups, transition pairs, note filters, dashboard and TV slide
 * visibility, and logo data on a courier-group copy. Nearly every edit only changes the shared
 * settings object in memory; nothing reaches the database until SaveSettings validates, clamps and
 * writes it. Bonus-rate history goes through RateHistoryService instead, and courier groups are
 * edited on a detached copy held in editingGroup. OnInitializedAsync must populate settings first,
 * so handlers that edit it return early while it is null. The test and save actions clear each
 * other's messages, so only the latest result is shown.
 */
using InspigoERPConnector.Shared.Sellasist;
using InspigoERPConnector.Shared.Sellasist.Models;
using PelvoTor.BackgroundServices;
using PelvoTor.Configuration;
using PelvoTor.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvoTor.Components.Pages
{
    public partial class Settings : ComponentBase, IDisposable
    {
        /// <summary>
        /// Uproszczony przełącznik "wyświetlaj zamówienia" -> wiersze tabeli
        /// <c>TvCourierOrderRows</c> (0 = ukryj, >0 = pokaż). Przy włączaniu wraca
        /// do ostatnio używanej ilości wierszy.
        /// </summary>
        private bool TvCourierShowOrders
        {
            // A null settings object makes the lifted comparison false, so the switch reads as off
            // until settings load.
            get => settings?.TvCourierOrderRows > 0;
            set
            {
                // Setting the switch to its current state does nothing, so a repeated "off" cannot
                // overwrite the remembered row count with 0.
                if (settings == null || value == (settings.TvCourierOrderRows > 0)) return;
                if (value)
                    settings.TvCourierOrderRows = lastCourierOrderRows;
                else
                {
                    // The count is remembered before being zeroed. For example, with 12 rows,
                    // switching off stores 12 and sets 0, and switching back on restores 12.
                    lastCourierOrderRows = settings.TvCourierOrderRows;
                    settings.TvCourierOrderRows = 0;
                }
            }
        }

        /// <summary>
        /// List of statuses filtered by search text
        /// </summary>
        private IEnumerable<SellasistStatus> FilteredStatuses
        {
            get
            {
                // A blank search shows every loaded status. Otherwise names are matched as a
                // case-insensitive substring of the untrimmed search text.
                if (string.IsNullOrWhiteSpace(statusSearchText))
                    return availableStatuses;

                return availableStatuses.Where(s => 
                    s.Name.Contains(statusSearchText, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// List of counted statuses filtered by search text
        /// </summary>
        private IEnumerable<SellasistStatus> FilteredCountedStatuses
        {
            get
            {
                // Same matching as FilteredStatuses, but it uses its own search box, so the two
                // pickers filter independently.
                if (string.IsNullOrWhiteSpace(countedStatusSearchText))
                    return availableStatuses;
                return availableStatuses.Where(s =>
                    s.Name.Contains(countedStatusSearchText, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Statuses filtered by the given search text</summary>
        private IEnumerable<SellasistStatus> FilterStatuses(string search)
        {
            // The search text is trimmed before matching here, so "  abc " finds the same statuses
            // as "abc".
            if (string.IsNullOrWhiteSpace(search))
                return availableStatuses;
            return availableStatuses.Where(s =>
                s.Name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Statusy dostępne do wyboru dla pobrań/anulowań — bez statusu początkowego (NOWE).
        /// </summary>
        private IEnumerable<SellasistStatus> FilteredEarlyFetchStatuses
        {
            get
            {
                // The initial status is removed before the search filter is applied, so it never
                // appears in this picker whatever is typed. SaveSettings rejects it as well.
                return availableStatuses
                    .Where(s => !IsInitialStatus(s.Name))
                    .Where(s => string.IsNullOrWhiteSpace(earlyFetchStatusSearchText)
                        || s.Name.Contains(earlyFetchStatusSearchText, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Loads current settings from database on page initialization
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Only the first AppSettings row is used. The page edits this single object for its
            // whole lifetime.
            settings = await DbContext.AppSettings.FirstOrDefaultAsync();

            if (settings == null)
            {
                // With no stored row, defaults are used with blank credentials and an API call
                // limit of 50. SaveSettings later inserts this object because its Id is still 0.
                settings = new AppSettings
                {
                    SellasistApiKey = "",
                    SellasistPanelName = "",
                    SellasistApiCallsLimit = 50,
                    LicenseKey = ""
                };
            }

            // Rate history is loaded on every visit, independently of whether the API is
            // configured.
            rateHistory = await RateHistoryService.GetHistoryAsync();

            // Auto-load statuses if API settings are present
            if (!string.IsNullOrWhiteSpace(settings.SellasistApiKey) &&
                !string.IsNullOrWhiteSpace(settings.SellasistPanelName))
            {
                // Statuses are fetched only when both the API key and the panel name are
                // non-blank, because the request URL and credentials come from them.
                await LoadStatusesAsync();
            }

            // Courier groups come from the local database and load even when the API is not
            // configured.
            await LoadCourierGroupsAsync();

            // Demo: seed the shipping-method dropdown from the demo shipping methods.
            if (DemoSettings.Enabled)
            {
                // In demo mode the shipping dropdown is filled from fixed demo data, mapping each
                // demo method's Name to Title.
                sellasistShipments = DemoDataHostedService.DemoShippingMethods
                    .Select(m => new SellasistShippingMethod { Id = m.Id, Title = m.Name })
                    .ToList();
            }
        }

        /// <summary>
        /// Load OrderStatus list from Sellasist API and populate availableStatuses
        /// </summary>
        private async Task LoadStatusesAsync()
        {
            // Uses whatever credentials are in settings at this moment, saved or not.
            // TestConnection relies on this to load statuses for values just typed in.
            if (settings == null) return;

            isLoadingStatuses = true;
            statusesErrorMessage = string.Empty;

            try
            {
                string apiUrl = $"https://{settings.SellasistPanelName}.sellasist.pl/";

                SellasistApi.SetApiDetails(settings.SellasistApiKey, settings.SellasistApiCallsLimit,
                    "SellasistApiSettings", apiUrl);

                // If SetApiDetails or GetStatuses throws, the outer catch sets the error message
                // and none of the field lists below are fetched.
                var statuses = await SellasistApi.GetStatuses();

                // An empty or null reply keeps the previously loaded statuses and only shows an
                // error.
                if (statuses != null && statuses.Count > 0)
                {
                    availableStatuses = statuses;
                }
                else
                {
                    statusesErrorMessage = "Nie udało się pobrać statusów z API.";
                }

                // Load price fields for picker label resolution
                try
                {
                    // Each field list has its own try, so one failing request neither blocks the
                    // others nor sets the status error. A null reply becomes an empty list.
                    var priceFieldsResult = await SellasistApi.GetPriceFields();
                    priceFields = priceFieldsResult ?? new List<SellasistPriceField>();
                }
                catch { /* silent fail - price fields are cosmetic */ }

                // Load order fields for picker label resolution
                try
                {
                    var orderFieldsResult = await SellasistApi.GetOrderFields();
                    orderFields = orderFieldsResult ?? new List<SellasistOrderField>();
                }
                catch { /* silent fail - order fields are cosmetic */ }

                // Load product fields for picker label resolution
                try
                {
                    var productFieldsResult = await SellasistApi.GetProductFields();
                    productFields = productFieldsResult ?? new List<SellasistProductField>();
                }
                catch { /* silent fail - product fields are cosmetic */ }
            }
            catch (Exception ex)
            {
                statusesErrorMessage = "Błąd podczas pobierania statusów: " + ex.Message;
            }
            finally
            {
                // Runs on success and on error, so the loading indicator never stays on.
                isLoadingStatuses = false;
            }
        }

        /// <summary>
        /// Toggle a status on or off in CollectingFinishedStatuses list
        /// </summary>
        private void ToggleCollectingStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Names are trimmed before the lookup, so " X" and "X" refer to the same entry. The
            // Contains checks keep each name in the list at most once.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.CollectingFinishedStatuses.Contains(statusName))
                {
                    settings.CollectingFinishedStatuses.Add(statusName);
                }
            }
            else
            {
                if (settings.CollectingFinishedStatuses.Contains(statusName))
                {
                    settings.CollectingFinishedStatuses.Remove(statusName);
                }
            }
        }

        /// <summary>
        /// Toggle a status on or off in PackingFinishedFromStatuses list
        /// </summary>
        private void TogglePackingStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Same add-once and remove pattern as ToggleCollectingStatus, applied to the
            // packing-finished list.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.PackingFinishedFromStatuses.Contains(statusName))
                {
                    settings.PackingFinishedFromStatuses.Add(statusName);
                }
            }
            else
            {
                if (settings.PackingFinishedFromStatuses.Contains(statusName))
                {
                    settings.PackingFinishedFromStatuses.Remove(statusName);
                }
            }
        }

        /// <summary>
        /// Toggle a status in/out of EarlyFetchPickupStatuses (statuses treated as
        /// "ready for pickup"). Persisted via SaveSettings.
        /// </summary>
        private void ToggleEarlyFetchPickupStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Names are trimmed and added at most once. Overlap with the cancel list and selection
            // of the initial status are only checked in SaveSettings, not here.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.EarlyFetchPickupStatuses.Contains(statusName))
                {
                    settings.EarlyFetchPickupStatuses.Add(statusName);
                }
            }
            else
            {
                // Removal happens without a Contains check. The name passed in is the trimmed one.
                settings.EarlyFetchPickupStatuses.Remove(statusName);
            }
        }

        /// <summary>Toggle a dashboard metric block visibility (persisted via SaveSettings)</summary>
        private void ToggleMetricVisible(string key, bool isVisible)
        {
            if (settings == null) return;
            // The list stores hidden keys, so making a block visible removes its key and hiding it
            // adds the key once. Keys are not trimmed.
            if (isVisible) settings.HiddenMetricKeys.Remove(key);
            else if (!settings.HiddenMetricKeys.Contains(key)) settings.HiddenMetricKeys.Add(key);
        }

        /// <summary>
        /// Włącza/wyłącza slajd sekwencji TV. Domyślny stan zależy od flag systemowych
        /// (MetricCatalog.TvSlideDefaultOn). Dotknięty slajd zapisuje nadpisanie
        /// w TvSlideOverrides, dzięki czemu usunięty domyślnie slajd można świadomie
        /// dodać, a domyślny wyłączyć.
        /// </summary>
        private void ToggleTvSlideVisible(string key, bool isVisible)
        {
            if (settings == null) return;
            // Keys not found in the slide catalog are ignored.
            var slide = MetricCatalog.TvSlides.FirstOrDefault(s => s.Key == key);
            if (slide == null) return;
            // Slides that depend on norms or product groups cannot be toggled while that feature
            // is switched off in settings.
            if (slide.RequiresNorms && !settings.ShowNormsAndBonuses) return;
            if (slide.RequiresGroups && !settings.ProductGroupsEnabled) return;
            // The default depends on PackerWorkloadEnabled, so the same stored override can mean
            // "on" or "off" depending on that flag.
            bool isDefault = MetricCatalog.TvSlideDefaultOn(slide, settings.PackerWorkloadEnabled);
            // An override is stored only when the wanted state differs from the default. For
            // example, a default-on slide turned off adds its key, and turning it back on removes
            // the key again.
            if (isVisible != isDefault)
            {
                if (!settings.TvSlideOverrides.Contains(key))
                    settings.TvSlideOverrides.Add(key);
            }
            else
            {
                settings.TvSlideOverrides.Remove(key);
            }
        }

        /// <summary>
        /// Toggle a status in/out of WaitingToPackStatuses (statuses counted as awaiting packing).
        /// </summary>
        private void ToggleWaitingToPackStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;
            statusName = statusName.Trim();
            // Adds the trimmed name once when checked and removes it when unchecked. A checked
            // name already in the list falls through both branches unchanged.
            if (isChecked && !settings.WaitingToPackStatuses.Contains(statusName))
                settings.WaitingToPackStatuses.Add(statusName);
            else if (!isChecked)
                settings.WaitingToPackStatuses.Remove(statusName);
        }

        /// <summary>
        /// Toggle a status in/out of PackingDoneStatuses (statuses marking a final pack).
        /// </summary>
        private void TogglePackingDoneStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;
            statusName = statusName.Trim();
            // Same add-once and remove logic as ToggleWaitingToPackStatus, for the final-pack
            // list.
            if (isChecked && !settings.PackingDoneStatuses.Contains(statusName))
                settings.PackingDoneStatuses.Add(statusName);
            else if (!isChecked)
                settings.PackingDoneStatuses.Remove(statusName);
        }

        /// <summary>Adds a new product group name to the list (no network, no DB — users edit the list manually and save in this form's primary Save).</summary>
        private void AddProductGroup()
        {
            if (settings == null) return;
            // A null input box is treated as empty, and blank names are ignored.
            var name = (newGroupName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) return;

            // Case-insensitive dedupe — avoid accidentally having both "AI R 01" and "ai r 01" listed as two different groups
            if (!settings.ProductGroups.Any(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase)))
                settings.ProductGroups.Add(name);

            // The input is cleared even when the name was a duplicate and nothing was added.
            newGroupName = string.Empty;
        }

        /// <summary>Removes a product group from the list and cleans up its subgroup pairs</summary>
        private void RemoveProductGroup(string name)
        {
            if (settings == null) return;
            // Every case-insensitive match is removed, which mirrors the case-insensitive dedupe
            // in AddProductGroup.
            settings.ProductGroups.RemoveAll(g => string.Equals(g, name, StringComparison.OrdinalIgnoreCase));
            // Subgroup pairs of the removed group are dropped as well, so no subgroups are left
            // without a parent.
            ProductGroupTree.RemoveGroup(settings.ProductSubgroups, name);
            // The pending subgroup text for this group is discarded, looked up by the exact name
            // passed in.
            newSubgroupNames.Remove(name);
        }

        /// <summary>Current "add subgroup" text box value for a parent group</summary>
        private string GetNewSubgroupName(string group)
            => newSubgroupNames.TryGetValue(group, out var n) ? n : "";

        /// <summary>
        /// Null input is stored as an empty string, so GetNewSubgroupName always returns a non-null
        /// value.
        /// </summary>
        private void SetNewSubgroupName(string group, string value)
            => newSubgroupNames[group] = value ?? string.Empty;

        /// <summary>Attaches a new subgroup to a given group</summary>
        private void AddProductSubgroup(string group)
        {
            // The text comes from the per-group input box, so each parent group keeps its own
            // draft.
            if (settings == null) return;
            var sub = GetNewSubgroupName(group).Trim();
            if (string.IsNullOrWhiteSpace(sub)) return;
            // The box is cleared only when ProductGroupTree.Add reports success, so a rejected
            // entry stays visible for correction.
            if (ProductGroupTree.Add(settings.ProductSubgroups, group, sub))
                newSubgroupNames[group] = string.Empty;
        }

        /// <summary>
        /// Removes one parent/child pair from the subgroup list through ProductGroupTree.
        /// </summary>
        private void RemoveProductSubgroup(string group, string subgroup)
        {
            if (settings == null) return;
            ProductGroupTree.Remove(settings.ProductSubgroups, group, subgroup);
        }

        /// <summary>
        /// Toggle a status on or off in OrderDoneStatuses list
        /// </summary>
        private void ToggleOrderDoneStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Trimmed names are added once. Unchecking removes the name without checking whether
            // it is present.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.OrderDoneStatuses.Contains(statusName))
                {
                    settings.OrderDoneStatuses.Add(statusName);
                }
            }
            else
            {
                settings.OrderDoneStatuses.Remove(statusName);
            }
        }

        /// <summary>
        /// Toggle a status in/out of EarlyFetchCancelStatuses (statuses treated as
        /// "to be cancelled"). Persisted via SaveSettings.
        /// </summary>
        private void ToggleEarlyFetchCancelStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Same logic as ToggleEarlyFetchPickupStatus, but for the cancel list. SaveSettings
            // rejects any status that ends up in both lists.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.EarlyFetchCancelStatuses.Contains(statusName))
                {
                    settings.EarlyFetchCancelStatuses.Add(statusName);
                }
            }
            else
            {
                settings.EarlyFetchCancelStatuses.Remove(statusName);
            }
        }

        /// <summary>
        /// Toggle a status on or off in CountedStatuses list
        /// </summary>
        private void ToggleCountedStatus(string statusName, bool isChecked)
        {
            if (settings == null) return;

            // Trimmed name, added at most once, removed only when present.
            statusName = statusName.Trim();

            if (isChecked)
            {
                if (!settings.CountedStatuses.Contains(statusName))
                {
                    settings.CountedStatuses.Add(statusName);
                }
            }
            else
            {
                if (settings.CountedStatuses.Contains(statusName))
                {
                    settings.CountedStatuses.Remove(statusName);
                }
            }
        }

        /// <summary>Adds the currently-selected pair of statuses to the transition list</summary>
        private void AddTransitionPair()
        {
            if (settings == null) return;
            // Both ends must be chosen. Otherwise nothing changes and the selections stay in
            // place.
            if (string.IsNullOrWhiteSpace(newTransitionFrom) || string.IsNullOrWhiteSpace(newTransitionTo)) return;
            // A pair is stored as one "from|to" string. For example, "A " and "B" become "A|B",
            // and duplicates are checked on that exact string.
            var pair = newTransitionFrom.Trim() + "|" + newTransitionTo.Trim();
            if (!settings.TimedTransitions.Contains(pair))
                settings.TimedTransitions.Add(pair);
            // Both selectors are reset after every attempt, including when the pair already
            // existed.
            newTransitionFrom = string.Empty;
            newTransitionTo = string.Empty;
        }

        /// <summary>Removes a transition pair from the list</summary>
        private void RemoveTransitionPair(string pair)
        {
            // Removes by the exact stored "from|to" string.
            if (settings == null) return;
            settings.TimedTransitions.Remove(pair);
        }

        /// <summary>Add note filter text from input field</summary>
        private void AddNoteFilterText()
        {
            if (settings == null || string.IsNullOrWhiteSpace(newNoteFilterText)) return;
            var text = newNoteFilterText.Trim();
            // Duplicates are checked case-insensitively, so "Pilne" is not added when "pilne"
            // already exists.
            if (!settings.NoteFilterTexts.Contains(text, StringComparer.OrdinalIgnoreCase))
                settings.NoteFilterTexts.Add(text);
            newNoteFilterText = string.Empty;
        }

        /// <summary>Remove a note filter text</summary>
        private void RemoveNoteFilterText(string text)
        {
            if (settings == null) return;
            settings.NoteFilterTexts.Remove(text);
        }

        /// <summary>Handle Enter key in note filter input</summary>
        private void OnNoteFilterKeyDown(KeyboardEventArgs e)
        {
            // Lets Enter submit the note filter without clicking the add button.
            if (e.Key == "Enter") AddNoteFilterText();
        }

        /// <summary>
        /// Test the Sellasist API connection
        /// </summary>
        private async Task TestConnection()
        {
            if (settings == null) return;

            // Any still-running test is cancelled and its token source disposed before a new one
            // is created, so only the latest test can finish.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            // Messages from other actions are cleared, so only this test's outcome is shown.
            isTestingConnection = true;
            testMessage = string.Empty;
            saveMessage = string.Empty;
            licenseMessage = string.Empty;

            try
            {
                // Tests the values currently on screen, which may not be saved yet.
                var (success, message) = await SellasistApi.TestConnectionAsync(
                    settings.SellasistApiKey,
                    settings.SellasistPanelName,
                    settings.SellasistApiCallsLimit,
                    _cancellationTokenSource.Token);

                testSuccess = success;
                testMessage = message;

                if (success)
                {
                    // After a successful test, statuses and field lists are reloaded for the new
                    // credentials.
                    await LoadStatusesAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when a newer test or Dispose cancels the token while this call is still
                // running.
                testMessage = "Test połączenia został anulowany";
                testSuccess = false;
            }
            catch (Exception ex)
            {
                testSuccess = false;
                testMessage = "Nieoczekiwany błąd: " + ex.Message;
            }
            finally
            {
                isTestingConnection = false;
            }
        }

        /// <summary>
        /// Test the license key currently entered (without saving)
        /// </summary>
        private async Task TestLicense()
        {
            if (settings == null) return;

            isTestingLicense = true;
            licenseMessage = string.Empty;
            testMessage = string.Empty;
            saveMessage = string.Empty;

            try
            {
                // An empty key is rejected before any network call. The return still passes
                // through finally, which clears the busy flag.
                if (string.IsNullOrWhiteSpace(settings.LicenseKey))
                {
                    licenseSuccess = false;
                    licenseMessage = "Klucz licencyjny nie może być pusty";
                    return;
                }

                // Refresh the shared license state for the key on screen, then check access.
                await LicenseState.RefreshAsync(settings.LicenseKey);
                // The key is checked for the "PELVOTOR" product. When access is denied,
                // AccessReason supplies the explanation shown to the user.
                if (LicenseState.HasAccess(new[] { "PELVOTOR" }))
                {
                    licenseSuccess = true;
                    licenseMessage = "Licencja jest prawidłowa!";
                }
                else
                {
                    licenseSuccess = false;
                    licenseMessage = $"Licencja nieprawidłowa: {LicenseState.AccessReason(new[] { "PELVOTOR" })}";
                }
            }
            catch (Exception ex)
            {
                licenseSuccess = false;
                licenseMessage = "Błąd podczas sprawdzania licencji: " + ex.Message;
            }
            finally
            {
                isTestingLicense = false;
            }
        }

        /// <summary>NOWE — initial status of an order.</summary>
        private static bool IsInitialStatus(string statusName)
            => string.Equals(statusName?.Trim(), "NOWE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Save settings to database
        /// </summary>
        private async Task SaveSettings()
        {
            // In demo mode saving returns silently, without a message.
            if (settings == null) return;
            // Demo mode — the console is read-only.
            if (DemoSettings.Enabled) return;

            isSaving = true;
            saveMessage = string.Empty;
            testMessage = string.Empty;
            licenseMessage = string.Empty;

            // Pickup and cancel statuses may not share a status.
            var countdownConflicts = settings.EarlyFetchPickupStatuses
                .Intersect(settings.EarlyFetchCancelStatuses)
                .ToList();
            // Lists are compared as stored (already trimmed). For example, pickup ["A","B"] and
            // cancel ["B"] block the save with "Konflikt: B.".
            if (countdownConflicts.Count > 0)
            {
                saveSuccess = false;
                saveMessage = "Statusy 'do pobrania' i 'do anulowania' nie mogą się pokrywać. Konflikt: " +
                              string.Join(", ", countdownConflicts) + ".";
                // These early returns happen before the try/finally, so the busy flag has to be
                // reset by hand here.
                isSaving = false;
                return;
            }

            // The initial status may not be selected for pickup/cancel.
            if (settings.EarlyFetchPickupStatuses.Any(IsInitialStatus)
                || settings.EarlyFetchCancelStatuses.Any(IsInitialStatus))
            {
                saveSuccess = false;
                // The same rule keeps the initial status out of FilteredEarlyFetchStatuses. This
                // check also covers values stored before that filter existed in the picker.
                saveMessage = "Status początkowy (NOWE) nie może być wybrany jako pobrania/anulowania.";
                isSaving = false;
                return;
            }

            // TV courier-board clamps: overdue threshold 0–14 days, orders-row ceiling 0–50.
            settings.CourierOverdueDays = Math.Clamp(settings.CourierOverdueDays, 0, 14);
            settings.TvCourierOrderRows = Math.Clamp(settings.TvCourierOrderRows, 0, 50);

            try
            {
                // Save to database only - no file storage
                if (settings.Id == 0)
                {
                    // Id 0 means the row was never stored, so it is inserted. Otherwise the
                    // existing row is marked as modified.
                    DbContext.AppSettings.Add(settings);
                }
                else
                {
                    DbContext.AppSettings.Update(settings);
                }

                await DbContext.SaveChangesAsync();

                saveSuccess = true;
                // Records local time as the last successful save. ConfirmSaveRates updates the
                // same field.
                kpiLastSaved = DateTime.Now;
                saveMessage = "Ustawienia zostały zapisane pomyślnie! Zrestartuj aplikację aby zmiany weszły w życie. " +
                              "Jeśli to pierwsze pobranie danych - pobranie 2 dni wstecz. " +
                              "Jeśli potrzebujesz więcej statystyk - skontaktuj się z nami.";
            }
            catch (Exception ex)
            {
                saveSuccess = false;
                saveMessage = "Błąd podczas zapisywania ustawień: " + ex.Message;
            }
            finally
            {
                isSaving = false;
            }
        }

        /// Dispose resources when component is disposed
        public void Dispose()
        {
            // Cancels a connection test that may still be running so it does not complete against
            // a disposed page.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }

        private void OpenRateSaveConfirm()
        {
            // The note is reset on every opening so a previous note is not reused by accident.
            rateSaveNote = "";
            showRateSaveConfirm = true;
        }

        private async Task ConfirmSaveRates()
        {
            if (settings == null) return;
            // The dialog is hidden before the awaits, so it closes even if saving takes a while.
            showRateSaveConfirm = false;

            // Records the eight current norm and bonus values from settings, with the note, as a
            // new history entry. This does not save the settings row itself.
            await RateHistoryService.SaveNewRatesAsync(
                settings.NormaPickingZamH, settings.NormaPackingZamH,
                settings.PickingBonusPerOrder, settings.PickingBonusPerItem, settings.PickingBonusPerKg,
                settings.PackingBonusPerOrder, settings.PackingBonusPerItem, settings.PackingBonusPerKg,
                rateSaveNote);

            rateHistory = await RateHistoryService.GetHistoryAsync();
            kpiLastSaved = DateTime.Now;
        }

        private void OpenRateEditModal(PelvoTor.Data.BonusRateHistory entry)
        {
            // Values are copied into separate edit fields, so changes in the modal do not touch
            // the displayed entry until SaveRateEditModal.
            editingRateEntry     = entry;
            editEffectiveFrom    = entry.EffectiveFrom;
            editNormaP           = entry.NormaPickingZamH;
            editNormaK           = entry.NormaPackingZamH;
            editPBO              = entry.PickingBonusPerOrder;
            editPBI              = entry.PickingBonusPerItem;
            editPBKg             = entry.PickingBonusPerKg;
            editPkBO             = entry.PackingBonusPerOrder;
            editPkBI             = entry.PackingBonusPerItem;
            editPkBKg            = entry.PackingBonusPerKg;
            editNote             = entry.Note;
            showRateEditModal    = true;
        }

        private void CloseRateEditModal()
        {
            // Clearing the entry makes a later SaveRateEditModal call do nothing.
            showRateEditModal  = false;
            editingRateEntry   = null;
        }

        private async Task SaveRateEditModal()
        {
            if (editingRateEntry == null) return;
            // The entry is updated by its Id with the edited values, then the list is reloaded so
            // the table shows what was stored.
            await RateHistoryService.UpdateEntryAsync(
                editingRateEntry.Id, editEffectiveFrom,
                editNormaP, editNormaK,
                editPBO, editPBI, editPBKg,
                editPkBO, editPkBI, editPkBKg,
                editNote);
            rateHistory = await RateHistoryService.GetHistoryAsync();
            CloseRateEditModal();
        }

        private async Task DeleteRateEntry(int id)
        {
            // Deletes by Id and reloads the history so the table matches the stored entries.
            await RateHistoryService.DeleteEntryAsync(id);
            rateHistory = await RateHistoryService.GetHistoryAsync();
        }

        // ── Grupy kurierów ─────────────────────────────────────────────────────────

        private async Task LoadCourierGroupsAsync()
        {
            // Schedules and shipments are loaded together with each group. AsNoTracking keeps
            // these objects out of the shared DbContext's change tracking, so SaveSettings'
            // SaveChangesAsync does not pick up edits made to them.
            courierGroups = await DbContext.CourierGroups
                .Include(g => g.Schedules)
                .Include(g => g.Shipments)
                .AsNoTracking()
                .ToListAsync();
        }

        private async Task LoadShippingMethodsAsync()
        {
            // Does nothing without an API key. A null settings object also counts as having no
            // key.
            if (string.IsNullOrWhiteSpace(settings?.SellasistApiKey)) return;
            isLoadingShipments = true;
            try
            {
                // The API client is initialised before the request. A failure shows in the save
                // message area and leaves the previous list in place.
                await SellasistApi.InitializeAsync();
                var result = await SellasistApi.GetShippingMethods();
                sellasistShipments = result ?? new List<InspigoERPConnector.Shared.Sellasist.Models.SellasistShippingMethod>();
            }
            catch (Exception ex)
            {
                saveMessage = "Błąd pobrania metod wysyłek: " + ex.Message;
                saveSuccess = false;
            }
            finally
            {
                isLoadingShipments = false;
            }
        }

        private void StartAddCourierGroup()
        {
            // A new group starts active, stays visible for 15 minutes after pickup, and gets one
            // schedule per day index 0–6. Only days 1–5 are active, with cutoff at minute 720
            // (12:00) and pickup at minute 780 (13:00).
            editingGroup = new CourierGroup
            {
                Name = "",
                IsActive = true,
                ShowForMinutesAfterPickup = 15,
                // Default schedule: pon–pt aktywne, wcięcie 12:00, odbiór 13:00
                Schedules = Enumerable.Range(0, 7).Select(d => new CourierGroupSchedule
                {
                    DayOfWeek = d,
                    IsActive = d >= 1 && d <= 5,
                    CutoffMinutes = 720,
                    PickupMinutes = 780
                }).ToList(),
                Shipments = new List<CourierGroupShipment>()
            };
        }

        private void StartEditCourierGroup(CourierGroup g)
        {
            logoUploadError = null;
            // Deep copy: edits are only persisted on Zapisz, so "Anuluj" must be able to revert
            // without mutating the live entity objects bound to the row display.
            editingGroup = new CourierGroup
            {
                Id = g.Id, Name = g.Name, LogoUrl = g.LogoUrl,
                LogoData = g.LogoData == null ? null : (byte[])g.LogoData.Clone(),
                LogoMimeType = g.LogoMimeType,
                IsActive = g.IsActive,
                ShowForMinutesAfterPickup = g.ShowForMinutesAfterPickup,
                SortOrder = g.SortOrder,
                Schedules = g.Schedules.Select(s => new CourierGroupSchedule
                {
                    Id = s.Id, CourierGroupId = s.CourierGroupId, DayOfWeek = s.DayOfWeek,
                    IsActive = s.IsActive, CutoffMinutes = s.CutoffMinutes, PickupMinutes = s.PickupMinutes
                }).ToList(),
                Shipments = g.Shipments.Select(s => new CourierGroupShipment
                {
                    Id = s.Id, CourierGroupId = s.CourierGroupId,
                    SellasistShipmentId = s.SellasistShipmentId,
                    SellasistShipmentTitle = s.SellasistShipmentTitle
                }).ToList()
            };
        }

        private void CancelEditCourierGroup()
        {
            // Dropping the copy discards all edits. The displayed group objects were never
            // changed.
            editingGroup = null;
            logoUploadError = null;
        }

        private async Task OnLogoSelected(InputFileChangeEventArgs e)
        {
            // Any earlier error is cleared first, so a successful upload does not leave an old
            // message on screen.
            logoUploadError = null;
            if (editingGroup == null) return;
            var file = e.File;
            if (file == null) return;

            // Size is checked before type. The message uses integer kilobytes, so 300000 bytes
            // shows as 292 KB.
            if (file.Size > MaxLogoBytes)
            {
                logoUploadError = $"Plik za duży ({file.Size / 1024} KB) — limit 256 KB.";
                return;
            }
            // Only PNG, JPEG and SVG content types are accepted, compared case-insensitively.
            if (!new[] { "image/png", "image/jpeg", "image/svg+xml" }.Contains(file.ContentType, StringComparer.OrdinalIgnoreCase))
            {
                logoUploadError = $"Nieobsługiwany typ pliku: {file.ContentType}. Użyj PNG, JPG lub SVG.";
                return;
            }
            try
            {
                using var ms = new MemoryStream();
                // The same limit is passed to OpenReadStream, which throws if the stream turns out
                // larger than that. The catch below turns this into an upload error.
                await file.OpenReadStream(MaxLogoBytes).CopyToAsync(ms);
                editingGroup.LogoData = ms.ToArray();
                editingGroup.LogoMimeType = file.ContentType;
                // The uploaded bytes take over from any logo URL, so only one logo source stays on
                // the copy.
                editingGroup.LogoUrl = null;   // uploaded image supersedes any URL
            }
            catch (Exception ex)
            {
                logoUploadError = "Błąd wczytywania: " + ex.Message;
            }
        }
    }
}
