/*
 * Scans a fixed drive or a chosen folder on a background thread and shows where the space went. A
 * ScanCard shows progress and can cancel the scan. When the scan finishes, the page rebuilds its
 * body for one folder at a time. FolderList raises Open to go down a level, the location card's
 * "Voltar" button goes up, and FileList raises Deleted after sending a file to the Recycle Bin.
 * Successive scans share _cancel. Each new scan cancels the previous token before replacing it,
 * and a superseded scan discards its result. DriveBars draws a capacity bar for each fixed, ready
 * drive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    // Analisador de disco estilo Windows 11.
    // Navegação entre pastas + maiores arquivos, com cards elegantes.
    public class DiskPage : Page
    {
        readonly DriveBars        _drives = new DriveBars();
        readonly ScanCard         _scan   = new ScanCard();
        /// <summary>
        /// Not readonly because Show creates a new card on every navigation and ClearResult
        /// disposes the old one.
        /// </summary>
        ActionCard _where;
        readonly FolderList _folders = new FolderList();
        readonly FileList   _files   = new FileList();
        readonly SectionHeader _foldersHead = new SectionHeader("Pastas", null);
        readonly SectionHeader _filesHead = new SectionHeader("Maiores arquivos", "Arquivos apagados vão para a Lixeira: dá para recuperar. Itens do Windows e de programas ficam protegidos.");
        /// <summary>
        /// Last completed scan. Its BigFiles list is edited in place when a file is deleted.
        /// </summary>
        Cylelix.Core.DiskAnalyzer.Result _result;
        /// <summary>
        /// Folder currently displayed, set at the start of every Show.
        /// </summary>
        Cylelix.Core.FolderNode _node;
        /// <summary>
        /// Token source of the most recent scan. Scan compares it with its own local copy to tell
        /// whether it is still the current scan.
        /// </summary>
        CancellationTokenSource _cancel;

        public DiskPage() : base("Analisador de disco", "Descubra o que está enchendo o seu disco: pastas, jogos, vídeos e downloads esquecidos.")
        {
            // Fallback root in case the Windows folder lookup throws or yields null. The value
            // only decides which drive button is Primary.
            var sys = "C:\\";
            try { sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? sys; } catch { }
            // Takes at most the first three fixed drives and adds their buttons in reverse
            // enumeration order.
            foreach (var d in FixedDrives().Take(3).Reverse())
            {
                var root = d.RootDirectory.FullName;
                // Case-insensitive so a lowercase drive letter still matches the system root.
                var main = root.Equals(sys, StringComparison.OrdinalIgnoreCase);
                // "C:\" is shown as "C:". The length guard leaves a one-character root untouched.
                Header.AddButton("Analisar " + (root.Length > 1 ? root.TrimEnd('\\') : root), "pie",
                                 main ? ButtonKind.Primary : ButtonKind.Secondary, () => Scan(root));
            }
            Header.AddButton("Escolher pasta", "folder", ButtonKind.Secondary, PickFolder);

            Body.Add(_drives);
            _scan.Visible = false;
            // Null-conditional because the cancel button can be clicked before any scan has
            // created a token source.
            _scan.Cancel += () => _cancel?.Cancel();
            Body.Add(_scan);

            _folders.Open += n => Show(n);
            // Removes the file from the shared result and re-lists from it, so a file beyond the
            // 25 shown moves up. The layout pass picks up the changed height. With no result,
            // SetFiles receives null and shows an empty list.
            _files.Deleted += f => { _result?.BigFiles.Remove(f); _files.SetFiles(_result?.BigFiles); Body.PerformLayout(); };
        }

        static IEnumerable<DriveInfo> FixedDrives()
        {
            // Each drive is checked in its own try because querying DriveType or IsReady can throw
            // for one drive. ToList forces those queries to run here rather than during later
            // enumeration.
            try { return DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } }).ToList(); }
            catch { return Enumerable.Empty<DriveInfo>(); }
        }

        void PickFolder()
        {
            // Scan is started without awaiting its Task. Errors raised by the scan work are caught
            // inside Scan.
            using (var dlg = new FolderBrowserDialog { Description = "Escolha a pasta para analisar", ShowNewFolderButton = false })
                if (dlg.ShowDialog(this) == DialogResult.OK) Scan(dlg.SelectedPath);
        }

        /// <summary>
        /// Runs the analysis off the UI thread and hands the resulting tree to Show. Only the
        /// latest scan may touch the page once its await returns.
        /// </summary>
        async Task Scan(string root)
        {
            // Cancels any running scan first. The local cts keeps this scan's own token after
            // _cancel is replaced by a later scan.
            _cancel?.Cancel();
            var cts = _cancel = new CancellationTokenSource();
            _scan.Start(root);
            _scan.Visible = true;
            _drives.Visible = true;
            // Removes the previous results so only the drive bars and the progress card remain
            // during the scan.
            ClearResult();
            Body.PerformLayout();
            Ui.Status("Analisando " + root + "...", true);
            try
            {
                var r = await Task.Run(() =>
                {
                    // The worker runs at BelowNormal priority.
                    System.Threading.Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;  // não crava o sistema
                    // Progress arrives on the worker thread, so it goes through Ui.Post instead of
                    // touching _scan directly. The pool thread gets its priority back afterwards.
                    try { return DiskAnalyzer.Scan(root, (p, b) => Ui.Post(() => _scan.Progress(p, b)), cts.Token, 40); }
                    finally { System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Normal; }
                });
                // A scan that completed after being cancelled or superseded returns silently and
                // leaves the newer scan's UI as it is.
                if (cts.IsCancellationRequested) return;
                // Must be set before Show, because Show only adds the big-files section when
                // _result is non-null.
                _result = r;
                _scan.Visible = false;
                Show(r.Root);
                // {1:N0} prints the file count with group separators, and {2:0} rounds the elapsed
                // seconds to a whole number.
                Ui.Status(string.Format("Análise concluída: {0} em {1:N0} arquivos ({2:0} s).",
                                        Format.Bytes(r.Root.Size), r.Files, r.Took.TotalSeconds), false);
            }
            catch (OperationCanceledException)
            {
                // A scan cancelled because a newer one started leaves the newer one's card alone.
                if (cts != _cancel) return;
                // Reached only when this scan is still the current one: hides the card and reports
                // the cancellation.
                _scan.Visible = false; Body.PerformLayout(); Ui.Status("Análise cancelada.", false);
            }
            catch (Exception ex) { _scan.Visible = false; Ui.Status("Pronto", false); Ui.Error("Analisador de disco", ex.Message); }
        }

        /// <summary>
        /// Takes the result controls out of Body. The headers and lists are reused across views,
        /// while _where is disposed and recreated. The null check covers _where before the first
        /// Show.
        /// </summary>
        void ClearResult()
        {
            foreach (Control c in new Control[] { _where, _foldersHead, _folders, _filesHead, _files })
                if (c != null && Body.Controls.Contains(c)) Body.Controls.Remove(c);
            _where?.Dispose(); _where = null;
        }

        /// <summary>
        /// Rebuilds the body for one folder. The order of the Body.Add calls is the vertical order:
        /// location card, folders header, folder list, then big files. SuspendLayout defers layout
        /// until all of them are in place.
        /// </summary>
        void Show(FolderNode n)
        {
            _node = n;
            Body.SuspendLayout();
            _drives.Visible = false;
            ClearResult();

            // The root shows its full path, while a subfolder shows just its name with the full
            // path in Note.
            var title = n.Parent == null ? n.Path : n.Name;
            // Subtitle combines the formatted size, the file count with group separators, and a
            // warning when the node is flagged Denied.
            _where = new ActionCard(title, Format.Bytes(n.Size) + " · " + n.Files.ToString("N0") + " arquivos"
                + (n.Denied ? " · algumas pastas do sistema não puderam ser lidas" : ""), "folder") { Note = n.Path };
            // Going back simply calls Show on the parent, so navigation is a walk up the tree with
            // no separate history.
            if (n.Parent != null) _where.AddButton("Voltar", "undo", ButtonKind.Secondary, () => Show(n.Parent));
            _where.AddButton("Abrir no Explorador", "folder", ButtonKind.Ghost, () => DiskAnalyzer.ShowInExplorer(n.Path));
            Body.Add(_where);

            _foldersHead.Sub = n.Children.Count == 0 ? "Nenhuma subpasta grande aqui." : "Clique numa pasta para ver o que tem dentro.";
            Body.Add(_foldersHead);
            _folders.SetNode(n);
            Body.Add(_folders);

            // Big files appear only at the root of a completed scan, not inside subfolders.
            if (_result != null && n.Parent == null)
            {
                Body.Add(_filesHead);
                _files.SetFiles(_result.BigFiles);
                Body.Add(_files);
            }
            // Each navigation starts scrolled to the top.
            Body.ResumeLayout(); Body.PerformLayout(); Body.AutoScrollPosition = new System.Drawing.Point(0, 0);
        }

        /// <summary>
        /// Does nothing when the page is hidden, so a running scan continues and its results stay
        /// in place.
        /// </summary>
        public override void Hidden() { }
    }

    // Barras dos discos do computador (totais).
    public class DriveBars : Card, IAutoHeight
    {
        List<DriveInfo> _drives;
        /// <summary>
        /// Drive list is read on first access and cached. This class never refreshes it.
        /// </summary>
        List<DriveInfo> Drives
        {
            get { return _drives ?? (_drives = ((Func<List<DriveInfo>>)(() =>
            {
                try { return DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } }).ToList(); }
                catch { return new List<DriveInfo>(); }
            }))()); }
        }

        public DriveBars() { HoverGlow = false; }

        /// <summary>
        /// Header area plus one 52-unit row per drive, with at least one row. For example, two
        /// drives give S(88) + 2·S(52).
        /// </summary>
        public int HeightFor(int width) { return Theme.S(88) + Math.Max(1, Drives.Count) * Theme.S(52); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Theme.Smooth(g);
            int p = Theme.S(22);
            Theme.IconTile(g, new RectangleF(p, p, Theme.S(40), Theme.S(40)), "disk", Theme.Accent2, 0.4f);
            Theme.Text(g, "Seus discos", Theme.H1, Theme.Fore, new Rectangle(p + Theme.S(52), p, Width, Theme.S(22)),
                       TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Escolha um disco lá em cima para ver o que ocupa espaço. A análise só lê, não apaga nada sozinha.", Theme.Small, Theme.Dim,
                       new Rectangle(p + Theme.S(52), p + Theme.S(22), Width - p * 2 - Theme.S(52), Theme.S(18)),
                       TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            int y = Theme.S(84);
            foreach (var d in Drives)
            {
                long total = 0, free = 0; string label = "";
                // If querying the drive throws, it keeps zero sizes and an empty label, so it
                // draws with no fill.
                try { total = d.TotalSize; free = d.AvailableFreeSpace; label = d.VolumeLabel; } catch { }
                // Used fraction. With total 500 and free 50, used is 0.9, which is over 0.8 and
                // gives the Warn color. With free 25, used is 0.95, which is over 0.92 and gives
                // Bad, also used for the free-space text.
                float used = total > 0 ? 1 - (float)free / total : 0;
                Color col = used > 0.92f ? Theme.Bad : (used > 0.8f ? Theme.Warn : Theme.Accent);
                // The volume label is appended only when it is non-blank and differs from the
                // drive name.
                string name = d.Name.TrimEnd('\\') + (string.IsNullOrWhiteSpace(label) || label == d.Name ? "" : "  " + label);
                Theme.Text(g, name, Theme.SmallBold2, Theme.Fore, new Rectangle(p, y, Theme.S(260), Theme.S(18)),
                           TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, Format.Bytes(free) + " livres de " + Format.Bytes(total), Theme.Small, used > 0.92f ? Theme.Bad : Theme.Dim,
                           new Rectangle(p, y, Width - p * 2, Theme.S(18)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                var bar = new RectangleF(p, y + Theme.S(24), Width - p * 2, Theme.S(10));
                Theme.FillRound(g, Theme.Track, bar, bar.Height / 2);
                // Fill width is at least the bar height, so a tiny usage still draws as a full
                // rounded pill.
                if (used > 0) Theme.FillRoundGradient(g, new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * used), bar.Height), bar.Height / 2, col, Theme.Mix(col, Color.White, .25), 0);
                y += Theme.S(52);
            }
        }
    }

    // Varredura em andamento (com cancelar).
    public class ScanCard : Card, IAutoHeight, IAmbient
    {
        public event Action Cancel;
        readonly NButton _cancel = new NButton("Cancelar", null, ButtonKind.Secondary);
        /// <summary>
        /// Texts and counters drawn by OnPaint, plus the spinner angle in degrees.
        /// </summary>
        string _root = "", _path = ""; long _bytes; float _spin;

        public ScanCard()
        {
            HoverGlow = false;
            _cancel.Click += (s, e) => Cancel?.Invoke();
            Controls.Add(_cancel);
        }

        public int HeightFor(int width) { return Theme.S(96); }

        /// <summary>
        /// Resets the shown state for a new root and registers with Anim so Step starts being
        /// called.
        /// </summary>
        public void Start(string root) { _root = root; _path = root; _bytes = 0; Anim.Request(this); Invalidate(); }
        /// <summary>
        /// Called on the UI thread through the Ui.Post wrapper in DiskPage.Scan.
        /// </summary>
        public void Progress(string path, long bytes) { _path = path; _bytes = bytes; Invalidate(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // Right-aligns the cancel button 22 units from the edge and places its top S(19) above
            // the vertical center.
            if (_cancel != null) { _cancel.Width = _cancel.PreferredWidth; _cancel.Location = new Point(Width - Theme.S(22) - _cancel.Width, Height / 2 - Theme.S(19)); }
            base.OnLayout(e);
        }

        /// <summary>
        /// Advances the spinner by 360 degrees per unit of dt, wrapping at 360. It keeps requesting
        /// frames only while the card is visible and on screen.
        /// </summary>
        public override bool Step(float dt) { base.Step(dt); _spin = (_spin + dt * 360f) % 360f; return Visible && Anim.OnScreen(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Theme.Smooth(g);
            int p = Theme.S(22);
            // indicador girando no lugar do ícone
            var ring = new RectangleF(p, Height / 2f - Theme.S(18), Theme.S(36), Theme.S(36));
            // A full track ring first, then a 100-degree arc that starts at the current spin
            // angle.
            using (var pen = new Pen(Theme.Track, Theme.Sf(4))) g.DrawEllipse(pen, ring);
            using (var arc = new Pen(Theme.Accent2, Theme.Sf(4)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawArc(arc, ring, _spin, 100);
            // Text column ends 16 units before the cancel button, so long paths never overlap it.
            int tx = p + Theme.S(54), tw = _cancel.Left - tx - Theme.S(16);
            Theme.Text(g, "Analisando " + _root + "  ·  " + Format.Bytes(_bytes) + " contados", Theme.H2, Theme.Fore,
                       new Rectangle(tx, Theme.S(24), tw, Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // PathEllipsis trims the middle of the current path, keeping its start and end
            // visible.
            Theme.Text(g, _path, Theme.Small, Theme.Dim, new Rectangle(tx, Theme.S(50), tw, Theme.S(20)),
                       TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // Lista de pastas dentro de uma pasta, ordenada por tamanho, com barra de participação.
    public class FolderList : NControl, IAutoHeight
    {
        public event Action<FolderNode> Open;
        FolderNode _node;
        List<FolderNode> _rows = new List<FolderNode>();
        long _loose;
        int _hover = -1;

        int RowH { get { return Theme.S(46); } }

        public void SetNode(FolderNode n)
        {
            _node = n;
            // At most 30 children become rows, in the order Children already has.
            _rows = n.Children.Take(30).ToList();
            // Size not covered by all children, including children past the first 30. For example,
            // a 100 GB node with 60 GB and 30 GB children leaves 10. The value is clamped at zero
            // if the children add up to more than the node.
            _loose = Math.Max(0, n.Size - n.Children.Sum(c => c.Size));
            Invalidate();
        }
        /// <summary>
        /// The leftover size adds one extra row at the end when it is positive.
        /// </summary>
        int Count { get { return _rows.Count + (_loose > 0 ? 1 : 0); } }

        public int HeightFor(int width) { return Math.Max(1, Count) * RowH + Theme.S(8); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The leftover row is never hoverable, because indices past the folder rows become -1.
            int row = e.Y / RowH; if (row >= _rows.Count) row = -1;
            if (row != _hover) { _hover = row; Cursor = row >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int row = e.Y / RowH;
            // Clicks on the leftover row do nothing, since only real folder rows raise Open.
            if (row >= 0 && row < _rows.Count) Open?.Invoke(_rows[row]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            if (_node == null) { return; }
            // Bar scale uses the larger of the first row and the leftover size, with a minimum of
            // 1 to avoid dividing by zero.
            long biggest = Math.Max(1, _rows.Count > 0 ? Math.Max(_rows[0].Size, _loose) : _loose);
            for (int i = 0; i < Count; i++)
            {
                var loose = i >= _rows.Count;
                var fn = loose ? null : _rows[i];
                long size = loose ? _loose : fn.Size;
                var r = new RectangleF(0, i * RowH + Theme.S(2), Width - 1, RowH - Theme.S(4));
                Theme.DrawCard(g, r, Theme.S(10), Theme.Accent, i == _hover ? 1f : 0f);
                // The bar is relative to the biggest row, while the percentage is relative to the
                // whole node. With a node of 200, a row of 50 and a biggest of 100, the bar is
                // half width and the text reads 25%.
                float frac = (float)size / biggest;
                float pct = _node.Size > 0 ? size * 100f / _node.Size : 0;
                var bar = new RectangleF(r.X + Theme.S(1), r.Bottom - Theme.S(4), (r.Width - Theme.S(2)) * frac, Theme.S(3));
                // Bars 2 pixels wide or less are skipped.
                if (bar.Width > 2) Theme.FillRoundGradient(g, bar, Theme.S(1), Theme.Accent, Theme.Accent2, 0);
                Icons.Draw(g, loose ? "copy" : "folder", new RectangleF(r.X + Theme.S(14), r.Y + r.Height / 2 - Theme.S(9), Theme.S(18), Theme.S(18)), loose ? Theme.Faint : Theme.Accent2);
                string name = loose ? "Arquivos soltos e pastas pequenas" : fn.Name;
                // Name width leaves 260 units on the right for the percentage, size and arrow.
                Theme.Text(g, name, Theme.SmallBold2, loose ? Theme.Dim : Theme.Fore, new Rectangle((int)r.X + Theme.S(44), (int)r.Y, (int)r.Width - Theme.S(260), (int)r.Height),
                           TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, pct.ToString("0.#") + "%", Theme.Small, Theme.Dim,
                           new Rectangle((int)r.Right - Theme.S(220), (int)r.Y, Theme.S(80), (int)r.Height), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                Theme.Text(g, Format.Bytes(size), Theme.H2, Theme.Fore,
                           new Rectangle((int)r.Right - Theme.S(136), (int)r.Y, Theme.S(100), (int)r.Height), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                if (!loose) Icons.Draw(g, "play", new RectangleF(r.Right - Theme.S(28), r.Y + r.Height / 2 - Theme.S(6), Theme.S(12), Theme.S(12)), i == _hover ? Theme.Accent2 : Theme.Faint);
            }
        }
    }

    // Arquivos grandes: ver no Explorador ou mandar para a Lixeira.
    public class FileList : NControl, IAutoHeight
    {
        public event Action<BigFile> Deleted;
        List<BigFile> _files = new List<BigFile>();
        int _hover = -1, _hoverBtn = -1;                  // -1 nenhum, 0 abrir pasta, 1 lixeira
        int RowH { get { return Theme.S(52); } }

        /// <summary>
        /// Keeps a new list of at most 25 files, so later edits to the caller's list show only
        /// after the next SetFiles.
        /// </summary>
        public void SetFiles(List<BigFile> f) { _files = (f ?? new List<BigFile>()).Take(25).ToList(); Invalidate(); }

        public int HeightFor(int width) { return Math.Max(1, _files.Count) * RowH + Theme.S(8); }

        /// <summary>
        /// Button 1 (trash) sits at the far right, and button 0 sits 8 units to its left. With
        /// Width 600 at scale 1, button 1 is at x 554, button 0 at x 514, and both start 10 units
        /// into the row.
        /// </summary>
        Rectangle Btn(int row, int which)
        {
            int b = Theme.S(32), y = row * RowH + (RowH - b) / 2;
            int x = Width - Theme.S(14) - (which == 1 ? b : b * 2 + Theme.S(8));
            return new Rectangle(x, y, b, b);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = e.Y / RowH; if (row >= _files.Count) row = -1;
            int btn = -1;
            if (row >= 0)
            {
                if (Btn(row, 0).Contains(e.Location)) btn = 0;
                else if (Btn(row, 1).Contains(e.Location) && !DiskAnalyzer.IsProtected(_files[row].Path)) btn = 1;
            }
            if (row != _hover || btn != _hoverBtn) { _hover = row; _hoverBtn = btn; Cursor = btn >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = _hoverBtn = -1; Invalidate(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Acts on the hover state computed in OnMouseMove, not on the click position itself.
            if (_hover < 0 || _hoverBtn < 0) return;
            var f = _files[_hover];
            if (_hoverBtn == 0) { DiskAnalyzer.ShowInExplorer(f.Path); return; }
            if (!Ui.Confirm("Mandar para a Lixeira", System.IO.Path.GetFileName(f.Path) + " (" + Format.Bytes(f.Size) + ")\n" + System.IO.Path.GetDirectoryName(f.Path) + "\n\nVocê pode recuperar pela Lixeira se precisar.", "Mandar para a Lixeira", true)) return;
            try
            {
                // Deleted is raised only when the move succeeds. A false return shows the
                // file-in-use message instead.
                if (DiskAnalyzer.ToRecycleBin(f.Path)) { Ui.Status("Enviado para a Lixeira: " + System.IO.Path.GetFileName(f.Path), false); Deleted?.Invoke(f); }
                else Ui.Error("Não foi possível apagar", "O arquivo pode estar aberto em algum programa. Feche e tente de novo.");
            }
            catch (Exception ex) { Ui.Error("Não foi possível apagar", ex.Message); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            for (int i = 0; i < _files.Count; i++)
            {
                var f = _files[i];
                var r = new RectangleF(0, i * RowH + Theme.S(2), Width - 1, RowH - Theme.S(4));
                Theme.DrawCard(g, r, Theme.S(10), Theme.Accent, i == _hover ? .6f : 0);
                // The extension tile shows up to four uppercase characters, or a dash when there
                // is no extension.
                string ext = (System.IO.Path.GetExtension(f.Path) ?? "").TrimStart('.').ToUpperInvariant();
                var tile = new RectangleF(r.X + Theme.S(12), r.Y + r.Height / 2 - Theme.S(16), Theme.S(40), Theme.S(32));
                Theme.FillRound(g, Theme.A(Theme.Accent, 40), tile, Theme.S(7));
                Theme.Text(g, ext.Length > 4 ? ext.Substring(0, 4) : (ext.Length == 0 ? "—" : ext), Theme.Tiny, Theme.Accent2, Rectangle.Round(tile), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                int tx = (int)tile.Right + Theme.S(12);
                // Name and path width stops 110 units before the first button, leaving room for
                // the size column.
                int right = Btn(i, 0).X - tx - Theme.S(110);
                Theme.Text(g, System.IO.Path.GetFileName(f.Path), Theme.SmallBold2, Theme.Fore, new Rectangle(tx, (int)r.Y + Theme.S(6), right, Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // The modified date is appended only when it is later than DateTime.MinValue.
                Theme.Text(g, System.IO.Path.GetDirectoryName(f.Path) + (f.Modified > DateTime.MinValue ? "  ·  " + f.Modified.ToString("dd/MM/yyyy") : ""), Theme.Small, Theme.Faint, new Rectangle(tx, (int)r.Y + Theme.S(25), right, Theme.S(18)), TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, Format.Bytes(f.Size), Theme.H2, Theme.Fore, new Rectangle(Btn(i, 0).X - Theme.S(110), (int)r.Y, Theme.S(98), (int)r.Height), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                for (int k = 0; k < 2; k++)
                {
                    // For protected files the trash slot is drawn faint with a lock icon, matching
                    // the hover rule above.
                    bool dis = (k == 1 && DiskAnalyzer.IsProtected(f.Path));
                    var b = Btn(i, k); bool hot = (i == _hover && k == _hoverBtn);
                    Color tint = dis ? Theme.Faint : (k == 1 ? Theme.Bad : Theme.Accent2);
                    // A hovered button gets alpha 60 and an idle one 22.
                    Theme.FillRound(g, Theme.A(tint, hot ? 60 : 22), b, Theme.S(8));
                    Icons.Draw(g, dis ? "lock" : (k == 0 ? "folder" : "trash"), RectangleF.Inflate(b, -Theme.S(8), -Theme.S(8)), dis ? Theme.Faint : tint);
                }
            }
        }
    }
}
