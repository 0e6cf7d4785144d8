// Funkcje JS wywoływane z komponentów (IJSRuntime): wykresy Chart.js, pobieranie plików, przewijanie tabel.

const charts = {};

function drawChart(canvasId, type, data, options) {
    const canvas = document.getElementById(canvasId);
    if (!canvas || typeof Chart === 'undefined') return;
    charts[canvasId]?.destroy();
    Chart.getChart(canvas)?.destroy();
    charts[canvasId] = new Chart(canvas, {
        type,
        data,
        options: { responsive: true, maintainAspectRatio: false, ...(options || {}) }
    });
}

window.renderChart = (canvasId, data, options) => drawChart(canvasId, 'bar', data, options);
window.renderLineChart = (canvasId, data, options) => drawChart(canvasId, 'line', data, options);
// Zbiory danych wskazują oś przez yAxisID ("y" / "y1"); skale podaje options.scales.
window.renderDualAxisChart = (canvasId, data, options) => drawChart(canvasId, 'bar', data, options);

function saveBlob(fileName, blob) {
    const url = URL.createObjectURL(blob);
    const a = document.createElement('a');
    a.href = url;
    a.download = fileName;
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}

// byte[] z .NET przychodzi jako Uint8Array albo jako base64.
window.downloadFile = (fileName, mimeType, bytes) => {
    const data = typeof bytes === 'string' ? Uint8Array.from(atob(bytes), c => c.charCodeAt(0)) : bytes;
    saveBlob(fileName, new Blob([data], { type: mimeType }));
};

window.downloadTextFile = (fileName, text) => saveBlob(fileName, new Blob([text], { type: 'text/plain;charset=utf-8' }));

window.scrollToElementSmooth = (id) => document.getElementById(id)?.scrollIntoView({ behavior: 'smooth', block: 'start' });

// Górny pasek przewijania (.sticky-scrollbar-top) podąża za szeroką tabelą (.table-responsive) tuż pod nim.
window.initTableScroll = () => {
    document.querySelectorAll('.sticky-scrollbar-top').forEach(top => {
        const content = top.querySelector('.sticky-scrollbar-content');
        let table = top.nextElementSibling;
        while (table && !table.matches('.table-responsive') && !table.querySelector('.table-responsive')) table = table.nextElementSibling;
        if (table && !table.matches('.table-responsive')) table = table.querySelector('.table-responsive');
        if (!content || !table) return;
        content.style.width = table.scrollWidth + 'px';
        if (top.dataset.bound) return;
        top.dataset.bound = '1';
        top.addEventListener('scroll', () => { table.scrollLeft = top.scrollLeft; });
        table.addEventListener('scroll', () => { top.scrollLeft = table.scrollLeft; });
    });
};

// TvMode: szerokości kolumn tabel .tv-resizable, zapamiętane w localStorage wg data-table-id.
const tvWidthsKey = (tableId) => 'tv-col-widths:' + tableId;

window.initTvResizableTables = () => {
    document.querySelectorAll('table.tv-resizable').forEach(table => {
        const tableId = table.dataset.tableId;
        const headers = Array.from(table.querySelectorAll('thead tr:first-child th'));
        const saved = JSON.parse(localStorage.getItem(tvWidthsKey(tableId)) || '{}');
        headers.forEach((th, i) => {
            if (saved[i]) th.style.width = saved[i] + 'px';
            if (th.querySelector('.tv-col-resizer')) return;
            const handle = document.createElement('span');
            handle.className = 'tv-col-resizer';
            th.appendChild(handle);
            handle.addEventListener('mousedown', down => {
                down.preventDefault();
                const startX = down.clientX;
                const startWidth = th.offsetWidth;
                const move = e => { th.style.width = Math.max(30, startWidth + e.clientX - startX) + 'px'; };
                const up = () => {
                    document.removeEventListener('mousemove', move);
                    document.removeEventListener('mouseup', up);
                    const widths = JSON.parse(localStorage.getItem(tvWidthsKey(tableId)) || '{}');
                    widths[i] = th.offsetWidth;
                    localStorage.setItem(tvWidthsKey(tableId), JSON.stringify(widths));
                };
                document.addEventListener('mousemove', move);
                document.addEventListener('mouseup', up);
            });
        });
    });
};

window.tvResetColumnWidths = (tableId) => {
    localStorage.removeItem(tvWidthsKey(tableId));
    document.querySelectorAll(`table.tv-resizable[data-table-id="${tableId}"] thead th`).forEach(th => { th.style.width = ''; });
};
