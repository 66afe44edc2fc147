using System;
using System.IO;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RemoteHubShared;

namespace RemoteHubAgent
{
    internal sealed class UpdateNoticeForm : Form
    {
        public UpdateNoticeForm()
        {
        }
    }
    /// <summary>
    /// Click-through, topmost 64x64 marker for where the remote side points. Magenta is the
    /// transparency key, so only the rings drawn in OnPaint show.
    /// </summary>
    internal sealed class VisualPointer : Form
    {
        private readonly System.Windows.Forms.Timer expiry = new System.Windows.Forms.Timer{Interval=100};
        private readonly System.Diagnostics.Stopwatch age = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Display indexes 0 to 15 and coordinates in 0..1 inclusive. NaN fails every comparison,
        /// so it is rejected explicitly.
        /// </summary>
        internal static bool Valid(int display,double x,double y){return display>=0&&display<16&&!double.IsNaN(x)&&!double.IsNaN(y)&&x>=0&&x<=1&&y>=0&&y<=1;}
        /// <summary>
        /// Scales by Width-1 so x=1 lands on the last pixel, not one past the edge. Example:
        /// Left=1920, Width=1920, x=0.5 gives 1920+Math.Round(959.5)=2880, because halves round to
        /// even.
        /// </summary>
        internal static Point Position(Rectangle bounds,double x,double y){return new Point(bounds.Left+(int)Math.Round(x*(bounds.Width-1)),bounds.Top+(int)Math.Round(y*(bounds.Height-1)));}
        internal VisualPointer(){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;BackColor=Color.Magenta;TransparencyKey=Color.Magenta;ClientSize=new Size(64,64);StartPosition=FormStartPosition.Manual;DoubleBuffered=true;
            // Hides the marker 1800 ms after the last PointAt, or as soon as the input desktop is
            // not "Default" or Desktop.Available() is false.
            expiry.Tick+=delegate{if(age.ElapsedMilliseconds>=1800||Desktop.InputDesktopName()!="Default"||!Desktop.Available())Clear();};}
        protected override bool ShowWithoutActivation{get{return true;}}
        protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x08000000|0x00000080|0x00000020;return p;}}
        protected override void WndProc(ref Message m){if(m.Msg==0x0084){m.Result=new IntPtr(-1);return;}if(m.Msg==0x0021){m.Result=new IntPtr(3);return;}base.WndProc(ref m);}
        internal void PointAt(int display,double x,double y){
            // Skips the conditions the timer hides on, so the marker is never shown only to vanish
            // on the next tick.
            if(!Valid(display,x,y)||Desktop.InputDesktopName()!="Default"||!Desktop.Available())return;
            // An index can pass Valid and still exceed the connected screens.
            var screens=Screen.AllScreens;if(display>=screens.Length)return;
            var p=Position(screens[display].Bounds,x,y);
            // The -32 offsets centre the 64-pixel marker on the point. Restarting age gives every
            // call a fresh 1800 ms.
            Location=new Point(p.X-32,p.Y-32);age.Restart();if(!Visible)Show();expiry.Start();Invalidate();
        }
        internal void Clear(){expiry.Stop();age.Reset();Hide();}
        protected override void OnPaint(PaintEventArgs e){
            base.OnPaint(e);e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The wider white ring under the red one keeps the outline visible on dark and light
            // content. Everything is centred on 32,32, matching the offset in PointAt.
            using(var white=new Pen(Color.White,7))e.Graphics.DrawEllipse(white,9,9,46,46);
            using(var red=new Pen(Color.FromArgb(232,62,75),4)){e.Graphics.DrawEllipse(red,9,9,46,46);e.Graphics.DrawLine(red,25,32,39,32);e.Graphics.DrawLine(red,32,25,32,39);}
        }
        protected override void Dispose(bool disposing){if(disposing)expiry.Dispose();base.Dispose(disposing);}
    }

    /// <summary>
    /// Runs the video helper, reads its framed output on a background task, and queues frames under
    /// gate until Batch drains them. Nothing here clears Error once set, so every later Batch
    /// throws.
    /// </summary>
    internal sealed class VideoEngine : IDisposable
    {
        private sealed class Frame { internal byte[] Data; internal long Sequence,Pts,At; internal bool Key; }
        private readonly object gate = new object();
        private readonly Queue<Frame> frames = new Queue<Frame>();
        private readonly Process process;
        private readonly Stopwatch lifetime = Stopwatch.StartNew();
        private readonly Func<long> clock;
        private bool disposed,waitingKey=true,keyRequested,pingBusy;
        private int queuedBytes;
        private long lastFrame;
        private long nextPing;
        private readonly int frameLimit,backlogAgeMs;
        internal readonly string Epoch=Guid.NewGuid().ToString("N");
        internal static string HelperDirectory;
        internal int Width,Height;
        internal bool Hardware;
        internal string Error;

        internal static int TargetWidth(string quality){return quality=="fast"?960:1920;}
        /// <summary>
        /// "fast" gives 900 kbit/s and "sharp" 6 Mbit/s. Any other value, null included, gives 3.5
        /// Mbit/s.
        /// </summary>
        internal static int TargetBitrate(string quality){return quality=="fast"?900000:(quality=="sharp"?6000000:3500000);}
        internal VideoEngine(int display,string quality,Func<long> milliseconds=null)
        {
            clock=milliseconds ?? new Func<long>(delegate{return lifetime.ElapsedMilliseconds;});
            // Starting from the current reading gives the helper 3000 ms to deliver a first frame
            // before Ping reports a stall, whatever the clock's origin.
            lastFrame=clock();
            string helper=Path.Combine(HelperDirectory??AppDomain.CurrentDomain.BaseDirectory,"Connect.VideoHost.exe");
            if(!Environment.Is64BitOperatingSystem||!File.Exists(helper))throw new NotSupportedException("Video helper unavailable");
            int width=TargetWidth(quality),bitrate=TargetBitrate(quality);
            // "fast" keeps at most 6 queued frames, none older than 250 ms. Other qualities allow
            // 12 frames and 350 ms.
            frameLimit=quality=="fast"?6:12;backlogAgeMs=quality=="fast"?250:350;
            var start=new ProcessStartInfo(helper,"--stream "+Process.GetCurrentProcess().Id+" "+display+" "+width+" "+bitrate){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(helper)};
            process=Process.Start(start);
            // Redirected stderr is read and discarded. Left unread, a full pipe could block the
            // helper.
            process.ErrorDataReceived+=delegate{};
            process.BeginErrorReadLine();
            Task.Factory.StartNew(Read,TaskCreationOptions.LongRunning);
        }
        private void Read()
        {
            try
            {
                using(var output=new BinaryReader(process.StandardOutput.BaseStream))
                {
                    // The header is four fixed bytes, then width and height as little-endian
                    // Int32, then a hardware flag.
                    byte[] magic=output.ReadBytes(4);
                    if(magic.Length!=4||magic[0]!=67||magic[1]!=86||magic[2]!=72||magic[3]!=49)throw new IOException();
                    int width=output.ReadInt32(),height=output.ReadInt32();bool hardware=output.ReadBoolean();
                    // OR keeps the low bit if either size is odd, so one test requires both even.
                    // Example: 1920|1081 is odd and rejected.
                    if(width<64||height<64||width>1920||height>1920||(width|height)%2!=0)throw new IOException();
                    lock(gate){Width=width;Height=height;Hardware=hardware;}
                    long expectedSequence=0;long lastPts=-1;
                    while(true)
                    {
                        long seq=output.ReadInt64(),pts=output.ReadInt64();bool key=output.ReadBoolean();int length=output.ReadInt32();
                        // Sequences must run 1, 2, 3 with no gap or repeat, and pts must strictly
                        // increase. Any breach, or a length outside 4..1,500,000, ends the stream.
                        if(seq!=expectedSequence+1||pts<=lastPts||length<4||length>1500000)throw new IOException();
                        byte[] data=output.ReadBytes(length);
                        // ReadBytes returns a short array at end of stream instead of throwing.
                        if(data.Length!=length)throw new EndOfStreamException();
                        // These counters advance even for frames dropped below, so delivered
                        // batches can show sequence gaps.
                        expectedSequence=seq;
                        lastPts=pts;
                        lock(gate)
                        {
                            if(disposed)return;
                            // Set for every frame read, dropped or not, so the stall check
                            // measures helper output.
                            lastFrame=clock();
                            // The whole queue is discarded, not trimmed. Delta frames are useless
                            // without their keyframe, so the stream restarts at the next key, and
                            // the next Ping asks for one.
                            if(frames.Count>=frameLimit||queuedBytes+length>1500000)
                            {
                                frames.Clear();queuedBytes=0;waitingKey=true;keyRequested=true;
                            }
                            if(waitingKey&&!key)continue;
                            if(key)waitingKey=false;
                            frames.Enqueue(new Frame{Data=data,Sequence=seq,Pts=pts,Key=key,At=clock()});queuedBytes+=length;
                        }
                    }
                }
            }
            catch{lock(gate){if(!disposed)Error="Video encoder stopped";}}
        }
        /// <summary>
        /// Flags a stall after 3000 ms without a frame. Sends at most one ping per 250 ms, never
        /// two at once.
        /// </summary>
        internal void Ping()
        {
            bool sendKey;long now;
            lock(gate)
            {
                if(disposed)return;now=clock();
                if(now-lastFrame>3000)Error="Video encoder stalled";
                if(pingBusy||now<nextPing)return;
                // The request is cleared when taken, so it yields one "key" line.
                pingBusy=true;nextPing=now+250;sendKey=keyRequested;keyRequested=false;
            }
            // The write runs on a task outside the lock, so a helper that stops reading cannot
            // block holders of gate. pingBusy is cleared even on failure.
            Task.Run(delegate{try{process.StandardInput.WriteLine("ping");if(sendKey)process.StandardInput.WriteLine("key");process.StandardInput.Flush();}catch{lock(gate){if(!disposed)Error="Video encoder stopped";}}finally{lock(gate){pingBusy=false;}}});
        }
        internal void RequestKey(){lock(gate){keyRequested=true;}}
        /// <summary>
        /// With nothing queued, both the return value and metadata are null. Otherwise frames are
        /// concatenated, and per-frame byte counts let the receiver split them.
        /// </summary>
        internal byte[] Batch(out object metadata)
        {
            lock(gate)
            {
                metadata=null;
                if(Error!=null)throw new IOException(Error);
                // Stale frames are dropped, not sent late. With "fast", an oldest frame 300 ms old
                // exceeds 250 ms and clears the queue until the next keyframe.
                if(frames.Count>0&&clock()-frames.Peek().At>backlogAgeMs)
                {
                    frames.Clear();queuedBytes=0;waitingKey=true;keyRequested=true;
                }
                if(frames.Count==0)return null;
                var list=new List<object>();
                using(var stream=new MemoryStream())
                {
                    while(frames.Count>0)
                    {
                        var f=frames.Dequeue();
                        stream.Write(f.Data,0,f.Data.Length);
                        list.Add(new{seq=f.Sequence,pts=f.Pts,key=f.Key,bytes=f.Data.Length});
                    }
                    queuedBytes=0;
                    // Width and Height are set here, since Read stores them before queueing any
                    // frame. Epoch is fixed per engine, so a replacement engine is
                    // distinguishable.
                    metadata=new{stream_epoch=Epoch,width=Width,height=Height,frames=list.ToArray()};
                    return stream.ToArray();
                }
            }
        }
        public void Dispose()
        {
            // disposed is set first so Read and the ping task stop reporting errors caused by the
            // kill. Repeated calls return here.
            lock(gate){if(disposed)return;disposed=true;frames.Clear();queuedBytes=0;}
            // The helper may exit between the check and Kill.
            try{if(!process.HasExited)process.Kill();}catch{}
            // Runs on a task so Dispose does not wait on the pipe or process.
            Task.Run(delegate{
                try{process.StandardInput.Close();}catch{}
                try{process.Dispose();}catch{}
            });
        }
    }

}
namespace RemoteHubShared
{
    /// <summary>
    /// Places visible children top to bottom at full width, Gap apart, and sizes its own height to
    /// fit.
    /// </summary>
    internal sealed class VerticalStack : Panel
    {
        public int Gap=10;
        private bool arranging;
        public VerticalStack(){SetStyle(ControlStyles.OptimizedDoubleBuffer,true);}
        /// <summary>
        /// Child height depends on text and visibility, so a change to either re-runs layout.
        /// </summary>
        public T Add<T>(T control) where T:Control{Controls.Add(control);control.TextChanged+=delegate{PerformLayout();};control.VisibleChanged+=delegate{PerformLayout();};return control;}
        protected override void OnLayout(LayoutEventArgs e){
            // Setting child bounds and Height raises layout again. This flag makes those nested
            // calls no-ops.
            if(arranging)return;arranging=true;
            try{int w=Math.Max(40,ClientSize.Width-Padding.Horizontal),y=Padding.Top;
                // Nested stacks get the width first so their Height is computed before use. Labels
                // and check boxes lose AutoSize so the measured height sticks. Check boxes measure
                // 28 pixels plus padding narrower, and empty text is measured as " " to keep one
                // line.
                foreach(Control child in Controls.OfType<Control>()){if(!child.Visible)continue;int h;var stack=child as VerticalStack;if(stack!=null){stack.Width=w;stack.PerformLayout();h=stack.Height;}
                else if(child is Label||child is CheckBox){child.AutoSize=false;var box=child as CheckBox;if(box!=null)box.UseCompatibleTextRendering=false;var label=child as Label;if(label!=null)label.UseCompatibleTextRendering=false;var measured=TextRenderer.MeasureText(child.Text.Length==0?" ":child.Text,child.Font,new Size(Math.Max(20,w-(child is CheckBox?28+child.Padding.Horizontal:0)),0),TextFormatFlags.NoPrefix|TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak);h=measured.Height+8+child.Padding.Vertical;h=Math.Max(h,child.MinimumSize.Height);}
                else if(child is PictureBox)h=Math.Max(32,child.MinimumSize.Height);
                else if(child is TextBox)h=((TextBox)child).Multiline?Math.Max(child.MinimumSize.Height,Font.Height*6):child.PreferredSize.Height;
                else if(child is Button)h=Math.Max(child.MinimumSize.Height,TextRenderer.MeasureText(child.Text,child.Font,new Size(w-24,0),TextFormatFlags.WordBreak).Height+20);
                else h=Math.Max(child.MinimumSize.Height,child.PreferredSize.Height);
                child.SetBounds(Padding.Left,y,w,h);y+=h+Gap;}
                // Gap follows every child, the last included. Example: two 30-pixel children, Gap
                // 10, no padding give Height 80. With no visible children, Height is just the
                // vertical padding.
                Height=y+Padding.Bottom;
            }finally{arranging=false;}
            base.OnLayout(e);
        }
    }
    internal static class AgentBuildInfo
    {
        public const string AssemblyVersion="0.24.19.1",Version="0.24.19-preview.1";
        public static string AboutText(bool installer)
        {
            return (installer?"Connect Agent Installer":"Connect Agent")+"\nVersion: "+Version+"\nBuild: "+AssemblyVersion+"\nChannel: Preview\nLanguage: English\n\n"+(installer?"Includes Connect Agent "+Version+".\n":"")+"BrasaLor · Access is limited to authorized computers.\nApproved machine installations remain available across inactivity, lock and sign-out.";
        }
    }
    internal static class AgentLanguage
    {
        public static readonly bool Hebrew=false;
        /// <summary>
        /// Longest key first, so a phrase is replaced before any shorter key inside it. Example:
        /// "Your approval is required for every connection." goes before "Your approval is
        /// required".
        /// </summary>
        private static readonly KeyValuePair<string,string>[] replacements=new Dictionary<string,string>(){{"This Agent is registered with a different server. Its credentials will not be sent to the new server. Use a fresh registration profile for the new server.","ה-Agent רשום בשרת אחר. פרטי הרישום שלו לא יישלחו לשרת החדש. השתמשו בפרופיל רישום חדש עבור השרת החדש."},{"Authorize this deployment account to view and control this computer without asking each time? Access remains visible and can be disabled from the tray menu.","לאשר לחשבון הפריסה לצפות ולשלוט במחשב ללא בקשת אישור בכל פעם? החיבור יישאר גלוי וניתן לבטל את הגישה מתפריט האייקון ליד השעון."},{"Access policy is set during enrollment and can be disabled locally.\nOnly the signed-in Windows desktop is available.\nClipboard text is transferred only using the explicit buttons.","מדיניות הגישה נקבעת בזמן הרישום וניתנת לביטול מקומי.\nרק שולחן העבודה של משתמש Windows מחובר זמין.\nטקסט מלוח ההעתקה מועבר רק באמצעות הכפתורים הייעודיים."},{"Control requires your approval for every session.\nClosing minimizes to the system tray. Use Exit there to stop.","שליטה דורשת את אישורך בכל חיבור.\nסגירת החלון ממזערת ליד השעון. בחרו יציאה שם כדי לעצור."},{"Control was stopped, but the new preference could not be saved. The Agent will exit. Fix the registration folder permissions before restarting it.","השליטה הופסקה, אך לא ניתן היה לשמור את ההעדפה החדשה. ה-Agent ייסגר. תקנו את ההרשאות לתיקיית הרישום לפני הפעלה מחדש."},{"Install once for this Windows user. The Agent starts at sign-in\nand stays visible in the system tray. No administrator access needed.","התקינו פעם אחת עבור משתמש Windows זה. ה-Agent מתחיל בכניסה\nונשאר גלוי ליד השעון. אין צורך בהרשאות מנהל."},{"This deployment package installs and registers this computer automatically.\nNo server address or deployment code needs to be entered.","חבילת הפריסה מתקינה ורושמת את המחשב אוטומטית.\nאין צורך להזין כתובת שרת או קוד פריסה."},{"Use your server's HTTPS address and complete enrollment in the Agent.\nUnattended access requires explicit approval during enrollment.\nA custom deployment package can safely replace an existing registration.\nNo access before Windows sign-in; this is not a system service.","השתמשו בכתובת HTTPS של השרת והשלימו את הרישום ב-Agent.\nגישה ללא אישור דורשת הסכמה מפורשת בזמן הרישום.\nחבילת פריסה מותאמת יכולה להחליף רישום קיים בבטחה.\nאין גישה לפני כניסה ל-Windows; זה אינו שירות מערכת."},{"The Agent remains visible in the system tray and can be stopped at any time.\nIf this computer is already registered, its identity and policy are securely replaced.\nThe old registration remains intact if replacement fails.\nThis one-time package expires after 24 hours or successful use.","ה-Agent נשאר גלוי ליד השעון וניתן לעצירה בכל עת.\nאם המחשב כבר רשום, הזהות והמדיניות מוחלפות באופן מאובטח.\nהרישום הישן נשמר אם ההחלפה נכשלת.\nהחבילה החד-פעמית פגה לאחר 24 שעות או שימוש מוצלח."},{"Signed-in Windows desktop only; locked screens are not supported.","רק שולחן העבודה של משתמש מחובר זמין; מסך נעילה אינו נתמך."},{"Unattended access enabled — disable it from the tray menu.","גישה ללא אישור פעילה — ניתן לבטל אותה מהתפריט ליד השעון."},{"Your approval is required for every connection.","נדרש אישורך בכל חיבור."},{"CHAT AND CLIPBOARD · available during an active connection","צ׳אט ולוח העתקה · זמינים בזמן חיבור פעיל"},{"I authorize unattended access for this deployment","אני מאשר גישה ללא אישור עבור פריסה זו"},{"Disable unattended access (require approval)","ביטול גישה ללא אישור (דרישת אישור)"},{"I authorize this organization to connect without asking each time.","אני מאשר לארגון להתחבר ללא בקשת אישור בכל פעם."},{"Connection policy: ask for approval on every connection","מדיניות חיבור: בקשת אישור בכל חיבור"},{"Connection policy: unattended access","מדיניות חיבור: גישה ללא אישור"},{"Enter the one-time deployment code from your administrator.","הזינו את קוד הפריסה החד-פעמי שקיבלתם מהמנהל."},{"REMOTE CONTROL ACTIVE — use Disconnect to stop","שליטה מרחוק פעילה — לחצו ניתוק כדי לעצור"},{"UNATTENDED CONTROL ACTIVE — Disconnect to stop","שליטה ללא אישור פעילה — לחצו ניתוק כדי לעצור"},{"Online — unattended access enabled","מחובר — גישה ללא אישור פעילה"},{"Online — waiting for connection request","מחובר — ממתין לבקשת חיבור"},{"Connection request from:\n","בקשת חיבור מאת:\n"},{"Your approval is required","נדרש אישורך"},{"Allow screen + control","אישור צפייה ושליטה"},{"Reject / Disconnect","דחייה / ניתוק"},{"Register this computer to your account","רישום המחשב לחשבון"},{"Register computer","רישום מחשב"},{"Management server address","כתובת שרת הניהול"},{"Deployment code","קוד פריסה"},{"Certificate SHA-256 (private pilot server)","טביעת SHA-256 של התעודה (שרת פיילוט פרטי)"},{"Send clipboard text","שליחת טקסט מלוח ההעתקה"},{"Clipboard sharing requires an active session","שיתוף לוח ההעתקה דורש חיבור פעיל"},{"Clipboard must contain text up to 16,000 characters","לוח ההעתקה צריך להכיל טקסט באורך עד 16,000 תווים"},{"Clipboard is busy. Try again.","לוח ההעתקה תפוס. נסו שוב."},{"Chat is available during an active session","הצ׳אט זמין בזמן חיבור פעיל"},{"Wait for queued messages to send","המתינו לשליחת ההודעות שבתור"},{"Available when connected","זמין בזמן חיבור"},{"Open Connect Agent","פתיחת Connect Agent"},{"Exit Agent (go offline)","יציאה מה-Agent (מעבר ללא זמין)"},{"Send chat","שליחת הודעה"},{"Starting…","מתחיל…"},{"Connecting to ","מתחבר אל "},{"Server: ","שרת: "},{"Session ended","החיבור הסתיים"},{"Request expired or cancelled","הבקשה פגה או בוטלה"},{"Connection lost — control stopped","החיבור אבד — השליטה הופסקה"},{"Disconnected locally","נותק מקומית"},{"Stopped","נעצר"},{"Install and register computer","התקנה ורישום המחשב"},{"Install and open Agent","התקנה ופתיחת ה-Agent"},{"Installation not completed","ההתקנה לא הושלמה"},{"Certificate SHA-256 (optional for a private pilot server)","טביעת SHA-256 של התעודה (אופציונלי לשרת פיילוט פרטי)"},{"The saved certificate pin differs. It was not changed. Contact your administrator.","טביעת התעודה השמורה שונה. היא לא שונתה. פנו למנהל המערכת."},{"This replacement deployment package has no registration code.","בחבילת הפריסה החלופית אין קוד רישום."},{"Enter an HTTPS server origin without a path, credentials or query.","הזינו כתובת שרת HTTPS ללא נתיב, פרטי כניסה או שאילתה."},{"Certificate SHA-256 must contain 64 hexadecimal characters.","טביעת SHA-256 של התעודה חייבת להכיל 64 תווים הקסדצימליים."},{"Cannot reach the server. Check its address and certificate.","לא ניתן להגיע לשרת. בדקו את הכתובת והתעודה."},{"Server rejected the request. Try again shortly.","השרת דחה את הבקשה. נסו שוב בעוד זמן קצר."},{"Could not save access policy","לא ניתן לשמור את מדיניות הגישה"},{"Authorize unattended access","אישור גישה ללא אישור"},{"Unattended access disabled locally","גישה ללא אישור בוטלה במחשב זה"},{"You shared clipboard text.","שיתפת טקסט מלוח ההעתקה."},{"Server address","כתובת שרת"},{"Deployment package: ","חבילת פריסה: "}}.OrderByDescending(x=>x.Key.Length).ToArray();
        private static readonly Dictionary<string,string> legacyServerStatuses=new Dictionary<string,string>(){{"החיבור הסתיים עקב חוסר פעילות","Connection ended due to inactivity"},{"בקשת החיבור לא אושרה בזמן","The connection request was not approved in time"},{"הקשר עם המחשב אבד","Connection to the remote computer was lost"},{"החשבון מושהה","The account is suspended"},{"המחשב אינו זמין","The computer is unavailable"},{"יש לעדכן את ה-Agent לגרסה נתמכת","Update Agent to a supported version"},{"החיבור נותק","Disconnected"}};
        public static string T(string en,string he){return Hebrew?he:en;}
        public static string Translate(string value){
            if(string.IsNullOrEmpty(value))return value;
            // In English only an exact whole-string match is converted. Text merely containing a
            // key is returned unchanged.
            if(!Hebrew){string legacy;return legacyServerStatuses.TryGetValue(value,out legacy)?legacy:value;}
            // Keys are replaced anywhere in the string, so composed text like "Server: " plus an
            // address is translated piecewise.
            foreach(var e in replacements)value=value.Replace(e.Key,e.Value);
            return value;
        }
        public static void Apply(Control root)
        {
            if(!Hebrew||root==null)return;
            // Text boxes stay left-to-right and keep their text. Every other control is mirrored
            // and translated, recursively.
            root.RightToLeft=(root is TextBoxBase)?RightToLeft.No:RightToLeft.Yes;
            if(!(root is TextBoxBase))root.Text=Translate(root.Text);
            foreach(Control child in root.Controls)Apply(child);
        }
    }
}
