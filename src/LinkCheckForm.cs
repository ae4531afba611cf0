/*
 * Builds two WinForms dialogs for a track's or album's platform links. LinkCheckForm fills one row
 * per link, sorted by platform order. It then runs LinkChecker.Check on thread-pool tasks in
 * batches of four and writes each result back into the row at the same index. Closing the form
 * cancels a shared token, which stops further batches and discards late results. LinkChangeForm
 * lists a LinkChangeSet with a pane showing the selected row's previous and new URL, and it
 * reports the user's choice through DialogResult. Each form offers RunLayoutSelfTest, which checks
 * column widths and control bounds after a forced layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.IO.Compression;

namespace ElvoNo
{
    public sealed class LinkCheckForm : Form
    {
        /// <summary>
        /// Row i of _list always stands for _links[i], and CheckOne depends on that index match to
        /// update the right row.
        /// </summary>
        readonly List<KeyValuePair<string,string>> _links;
        /// <summary>
        /// Cancelled from FormClosing; RunChecks tests it between batches and CheckOne tests it
        /// before touching any control.
        /// </summary>
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// A single checker instance serves every check, so up to four calls to Check share it at
        /// once.
        /// </summary>
        readonly LinkChecker _checker = new LinkChecker(10000);
        readonly ListView _list;
        readonly Label _summary;
        readonly Button _close;
        /// <summary>
        /// Counts only results actually written to a row, so a cancelled or closed run can stop
        /// below the total.
        /// </summary>
        int _completed;

        public LinkCheckForm(TrackResult track, bool autoStart=true, bool album=false)
        {
            // A null track or a null Links gives an empty list and no rows; links whose platforms
            // sort equally are ordered by key.
            _links = track != null && track.Links != null ? track.Links.OrderBy(item=>PlatformNames.Order(item.Key)).ThenBy(item=>item.Key).ToList() : new List<KeyValuePair<string,string>>();
            Text=L.T("Plattformlinks prüfen","Check platform links"); ClientSize=new Size(900,560); MinimumSize=new Size(760,430); Theme.Apply(this);
            var header = new Panel{Dock=DockStyle.Top,Height=90,BackColor=Theme.Header};
            header.Controls.Add(new Label{Text=L.T("LINKPRÜFUNG","LINK CHECK"),ForeColor=Theme.Accent,Font=new Font("Segoe UI Semibold",16),AutoSize=true,Location=new Point(24,14)});
            header.Controls.Add(new Label{Text=album?L.T("Die Erreichbarkeit wird geprüft. Ob die Seite das richtige Album zeigt, bitte selbst kontrollieren.","Reachability is checked. Please verify that the page shows the correct album."):L.T("Die Erreichbarkeit wird geprüft. Ob die Seite den richtigen Track zeigt, bitte selbst kontrollieren.","Reachability is checked. Please verify that the page shows the correct track."),ForeColor=Theme.Muted,AutoSize=true,Location=new Point(26,53)});
            _list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,HideSelection=false,BorderStyle=BorderStyle.None,BackColor=Theme.Panel,ForeColor=Theme.Text,Font=new Font("Segoe UI",9.5F),ShowItemToolTips=true};
            _list.Columns.Add(L.T("Plattform","Platform"),150); _list.Columns.Add(L.T("Ergebnis","Result"),135); _list.Columns.Add("HTTP",60); _list.Columns.Add(L.T("Hinweis","Detail"),500);
            _list.SizeChanged+=delegate{ResizeColumns();};
            var listPanel=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Background,Padding=new Padding(24,10,24,8)}; listPanel.Controls.Add(_list);
            var footer=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=Theme.Background};
            _summary=new Label{Text=L.T("Prüfung startet ...","Starting check ..."),ForeColor=Theme.Muted,Location=new Point(24,18),Size=new Size(600,34),AutoEllipsis=true,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
            _close=Theme.SecondaryButton(L.T("SCHLIESSEN","CLOSE"),130); _close.Anchor=AnchorStyles.Top|AnchorStyles.Right; _close.Click+=delegate{Close();};
            footer.Controls.AddRange(new Control[]{_summary,_close});
            // Pins the close button 24 px from the footer's right edge and ends the summary 16 px
            // before it; for a width of 900 and a button of 130, Left is 746 and the summary is
            // 706 wide.
            footer.SizeChanged+=delegate{_close.Location=new Point(footer.ClientSize.Width-_close.Width-24,16);_summary.Width=_close.Left-40;};
            // listPanel is added first so its Fill dock gets only the space left after the footer
            // and header are docked.
            Controls.Add(listPanel); Controls.Add(footer); Controls.Add(header);
            // Status, HTTP and Detail subitems are created up front so CheckOne can index
            // SubItems[1] to [3]; the tooltip shows the raw URL.
            foreach(var link in _links){var item=new ListViewItem(PlatformNames.Display(link.Key));item.SubItems.Add(L.T("Ausstehend","Pending"));item.SubItems.Add(string.Empty);item.SubItems.Add(string.Empty);item.ToolTipText=link.Value;_list.Items.Add(item);}
            ResizeColumns();
            // With autoStart false, nothing in this class starts the checks.
            if(autoStart) Shown += async delegate { await RunChecks(); };
            FormClosing += delegate{_cancel.Cancel();};
        }
        /// <summary>
        /// Returns true only if there are four columns, one row per link, a Detail column of at
        /// least 280 px, a summary ending left of the button, and a button inside the 23 px right
        /// margin.
        /// </summary>
        public bool RunLayoutSelfTest()
        {
            PerformLayout();
            _list.PerformLayout();
            return _list.Columns.Count == 4 && _list.Items.Count==_links.Count && _list.Columns[3].Width>=280 && _summary.Right < _close.Left && _close.Right <= ClientSize.Width-23;
        }
        /// <summary>
        /// Detail takes the width left over, with a minimum of 280: a 852 px list gives 502, and a
        /// 500 px list gives 280.
        /// </summary>
        void ResizeColumns(){if(_list.Columns.Count==4){_list.Columns[3].Width=Math.Max(280,_list.ClientSize.Width-350);}}

        async Task RunChecks()
        {
            // Each batch of four is awaited in full before the next starts, so one slow link holds
            // up its batch, and cancellation only takes effect between batches.
            for(int offset=0; offset<_links.Count && !_cancel.IsCancellationRequested; offset+=4)
            {
                var tasks=new List<Task>();
                for(int index=offset; index<Math.Min(offset+4,_links.Count); index++) tasks.Add(CheckOne(index));
                await Task.WhenAll(tasks);
            }
            // The final summary is skipped when the form is gone or cancelled, so a closed form is
            // never written to.
            if(!IsDisposed && !_cancel.IsCancellationRequested) _summary.Text=L.T("Prüfung abgeschlossen: ","Check complete: ")+_completed+"/"+_links.Count+". "+L.T("Weiterleitungen und unklare Ergebnisse bitte im Browser prüfen.","Check redirects and inconclusive results in the browser.");
        }

        async Task CheckOne(int index)
        {
            var link=_links[index];
            LinkCheckResult result;
            // The token goes to StartNew and to Check, so a cancel before or during the check
            // returns and leaves the row Pending, while any other exception becomes an
            // Inconclusive "Check failed" row.
            try { result=await Task.Factory.StartNew(()=>_checker.Check(link.Key,link.Value,_cancel.Token),_cancel.Token); }
            catch(OperationCanceledException) { return; }
            catch(Exception) { result=new LinkCheckResult{State=LinkCheckState.Uncertain,Detail=L.T("Prüfung fehlgeschlagen","Check failed")}; }
            // The continuation resumes on the UI thread, but the form may have closed while
            // awaiting, so disposed controls must not be touched.
            if(IsDisposed || _cancel.IsCancellationRequested) return;
            var item=_list.Items[index];
            item.SubItems[1].Text=StateText(result.State);
            // A result without a status code shows a dash in the HTTP column.
            item.SubItems[2].Text=result.HttpStatus==null ? "–" : result.HttpStatus.Value.ToString();
            item.SubItems[3].Text=result.Detail;
            // When a final URL is known, it is appended as a second tooltip line after an arrow.
            item.ToolTipText=result.FinalUrl==null ? link.Value : link.Value+"\r\n→ "+result.FinalUrl;
            // Only Unavailable rows are recoloured; other states keep the list's text colour.
            if(result.State==LinkCheckState.Unavailable) item.ForeColor=Theme.Error;
            _completed++; _summary.Text=L.T("Geprüft: ","Checked: ")+_completed+"/"+_links.Count;
        }

        static string StateText(LinkCheckState state)
        {
            // Any state other than the three named ones, Uncertain included, reads as
            // Inconclusive.
            switch(state){case LinkCheckState.Available:return L.T("Erreichbar","Reachable");case LinkCheckState.Redirected:return L.T("Weiterleitung","Redirect");case LinkCheckState.Unavailable:return L.T("Nicht erreichbar","Unavailable");default:return L.T("Unklar","Inconclusive");}
        }
    }

    public sealed class LinkChangeForm : Form
    {
        readonly ListView _list; readonly TextBox _oldUrl; readonly TextBox _newUrl; readonly Button _accept,_keep;
        /// <summary>
        /// The heading uses newTrack's artist and title, with null treated as empty. The counts
        /// scan the changes per kind, while Unchanged comes from UnchangedCount.
        /// </summary>
        public LinkChangeForm(TrackResult oldTrack,TrackResult newTrack,LinkChangeSet changes, bool album=false)
        {
            Text=L.T("Änderungen vor Aktualisierung prüfen","Review changes before refresh");ClientSize=new Size(900,580);MinimumSize=new Size(760,500);Theme.Apply(this);
            var header=new Panel{Dock=DockStyle.Top,Height=130,BackColor=Theme.Header};
            header.Controls.Add(new Label{Text=album?L.T("ALBUM-ÄNDERUNGEN","ALBUM CHANGES"):L.T("ÄNDERUNGSVERGLEICH","CHANGE COMPARISON"),ForeColor=Theme.Accent,Font=new Font("Segoe UI Semibold",16),AutoSize=true,Location=new Point(24,13)});
            var heading=new Label{Text=(newTrack.Artist??string.Empty)+" – "+(newTrack.Title??string.Empty),ForeColor=Theme.Text,AutoEllipsis=true,Location=new Point(26,52),Size=new Size(820,24),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
            header.Controls.Add(heading);header.Controls.Add(new Label{Text=L.T("Neu: ","Added: ")+Count(changes,LinkChangeKind.Added)+L.T("   Geändert: ","   Changed: ")+Count(changes,LinkChangeKind.Changed)+L.T("   Weggefallen: ","   Removed: ")+Count(changes,LinkChangeKind.Removed)+L.T("   Unverändert: ","   Unchanged: ")+changes.UnchangedCount,ForeColor=Theme.Muted,AutoSize=true,Location=new Point(26,84)});
            _list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,HideSelection=false,BorderStyle=BorderStyle.None,BackColor=Theme.Panel,ForeColor=Theme.Text,Font=new Font("Segoe UI",9.5F)};
            _list.Columns.Add(L.T("Plattform","Platform"),180);_list.Columns.Add(L.T("Änderung","Change"),140);_list.Columns.Add(L.T("Neuer Link","New link"),500);
            // The link column fills the rest with a minimum of 300, so an 800 px list gives 470.
            _list.SizeChanged+=delegate{_list.Columns[2].Width=Math.Max(300,_list.ClientSize.Width-330);};
            foreach(var change in changes.Changes)
            {
                // The LinkChange is kept in Tag so ShowSelected can show both URLs without looking
                // them up.
                var item=new ListViewItem(PlatformNames.Display(change.Platform));item.SubItems.Add(ChangeText(change.Kind));item.SubItems.Add(change.NewUrl??string.Empty);item.Tag=change;
                if(change.Kind==LinkChangeKind.Removed)item.ForeColor=Theme.Error;
                _list.Items.Add(item);
            }
            _list.SelectedIndexChanged+=delegate{ShowSelected();};
            var listPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24,8,24,8),BackColor=Theme.Background};listPanel.Controls.Add(_list);
            var details=new Panel{Dock=DockStyle.Bottom,Height=143,BackColor=Theme.Background};
            details.Controls.Add(new Label{Text=L.T("Bisheriger Link","Previous link"),ForeColor=Theme.Muted,AutoSize=true,Location=new Point(24,7)});
            _oldUrl=Theme.TextBox(false);_oldUrl.ReadOnly=true;_oldUrl.Location=new Point(24,29);_oldUrl.Width=850;_oldUrl.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            details.Controls.Add(_oldUrl);
            details.Controls.Add(new Label{Text=L.T("Neuer Link","New link"),ForeColor=Theme.Muted,AutoSize=true,Location=new Point(24,72)});
            _newUrl=Theme.TextBox(false);_newUrl.ReadOnly=true;_newUrl.Location=new Point(24,94);_newUrl.Width=850;_newUrl.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            details.Controls.Add(_newUrl);
            // Both boxes keep a 24 px margin on each side and never shrink below 300 px.
            details.SizeChanged+=delegate{_oldUrl.Width=Math.Max(300,details.ClientSize.Width-48);_newUrl.Width=_oldUrl.Width;};
            var footer=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=Theme.Background};
            // OK means apply the refresh and Cancel means keep the old data; AcceptButton and
            // CancelButton map Enter and Escape to these two choices.
            _accept=Theme.Button(L.T("AKTUALISIERUNG ÜBERNEHMEN","APPLY REFRESH"),230);_accept.Location=new Point(24,16);_accept.Click+=delegate{DialogResult=DialogResult.OK;Close();};
            _keep=Theme.SecondaryButton(L.T("ALTE DATEN BEHALTEN","KEEP OLD DATA"),200);_keep.Location=new Point(264,16);_keep.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};
            footer.Controls.AddRange(new Control[]{_accept,_keep});Controls.Add(listPanel);Controls.Add(details);Controls.Add(footer);Controls.Add(header);AcceptButton=_accept;CancelButton=_keep;
            // Selecting the first row raises SelectedIndexChanged, which fills the boxes; with no
            // rows, both boxes show the no-changes note instead.
            if(_list.Items.Count>0)_list.Items[0].Selected=true;else _oldUrl.Text=_newUrl.Text=L.T("Keine Linkänderungen. Metadaten und Cover können sich dennoch geändert haben.","No link changes. Metadata and cover may still have changed.");
        }
        /// <summary>
        /// Checks three columns, a link column of at least 300 px, text boxes and the keep button
        /// inside a 23 px right margin, and accept placed left of keep.
        /// </summary>
        public bool RunLayoutSelfTest(){PerformLayout();_list.PerformLayout();return _list.Columns.Count==3 && _list.Columns[2].Width>=300 && _oldUrl.Right<=ClientSize.Width-23 && _newUrl.Right<=ClientSize.Width-23 && _accept.Right<_keep.Left && _keep.Right<=ClientSize.Width-23;}
        /// <summary>
        /// When nothing is selected, as happens briefly while the selection moves, the boxes keep
        /// their last text. A null OldUrl marks an added link and a null NewUrl a removed one.
        /// </summary>
        void ShowSelected(){var change=_list.SelectedItems.Count==0?null:_list.SelectedItems[0].Tag as LinkChange;if(change==null)return;_oldUrl.Text=change.OldUrl??L.T("Nicht vorhanden","Not present");_newUrl.Text=change.NewUrl??L.T("Weggefallen","Removed");}
        static int Count(LinkChangeSet changes,LinkChangeKind kind){int count=0;foreach(var change in changes.Changes)if(change.Kind==kind)count++;return count;}
        /// <summary>
        /// Any kind other than Added or Removed is shown as Changed.
        /// </summary>
        static string ChangeText(LinkChangeKind kind){switch(kind){case LinkChangeKind.Added:return L.T("Neu","Added");case LinkChangeKind.Removed:return L.T("Weggefallen","Removed");default:return L.T("Geändert","Changed");}}
    }
}
