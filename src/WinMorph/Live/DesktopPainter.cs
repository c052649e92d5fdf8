/*
 * Animates a scene inside a Win32 child window created under a given parent. A render-priority
 * dispatcher timer steps the scene, and its 32-bit pixel buffer is copied to the window with
 * StretchDIBits. One window class is registered per process, and its static window procedure sends
 * WM_PAINT back to the owning instance through a handle map, so repaints and timer frames share
 * one blit path. With the HUD on, each frame copies the scene pixels into a private buffer and
 * overlays a darkened panel of clock, date and system readings. Long frames lower the frame rate,
 * and Dispose stops the timer before destroying the window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Media;
using WinMorph.Shell;
using WinMorph.Core;

namespace WinMorph.Live
{
    /// <summary>Live wallpaper drawn with GDI into a Win32 window attached to the desktop.</summary>
    public sealed class DesktopPainter : IPausable, IDisposable
    {
        const int WS_EX_NOACTIVATE=0x08000000,WS_EX_LAYERED=0x00080000;
        const int WS_CHILD=0x40000000,WS_VISIBLE=0x10000000,WS_CLIPSIBLINGS=0x04000000;
        const uint LWA_ALPHA=2,SWP_NOACTIVATE=0x0010;
        const uint WM_PAINT=0x000F,WM_ERASEBKGND=0x0014,WM_MOUSEACTIVATE=0x0021;
        const int MA_NOACTIVATE=3;
        const int HALFTONE=4,COLORONCOLOR=3;
        const uint SRCCOPY=0x00CC0020;
        const int VK_LBUTTON=1;

        /// <summary>
        /// Shared by all instances so the single static window procedure can find the painter for a
        /// handle; the constructor adds each entry and Dispose removes it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<IntPtr,DesktopPainter> byHwnd=
            new System.Collections.Generic.Dictionary<IntPtr,DesktopPainter>();
        static bool registered;
        /// <summary>
        /// Held in a static field so the delegate handed to RegisterClass stays alive as long as
        /// native code may call through its function pointer.
        /// </summary>
        static WndProcDelegate classProc;
        /// <summary>
        /// Cached process count shared across instances; procAt starts at DateTime.MinValue, so the
        /// first call always queries.
        /// </summary>
        static int procCount;
        static DateTime procAt;
        readonly IntPtr hwnd;
        readonly Scene scene;
        readonly int outW,outH;
        /// <summary>
        /// HUD compositing buffer sized to the scene's pixel count; it is null without HUD, and
        /// Blit then reads scene.Px directly.
        /// </summary>
        readonly uint[] frame;
        readonly bool hud;
        readonly System.Windows.Threading.DispatcherTimer timer;
        readonly System.Diagnostics.Stopwatch sw=System.Diagnostics.Stopwatch.StartNew();
        readonly W32Rect screen;
        double last;
        bool paused,lmb;
        /// <summary>
        /// slow counts net over-budget frames: it rises on each slow frame and falls by one on each
        /// fast one.
        /// </summary>
        int fps,slow;
        string[] lines=new string[0];
        string clock="",date="",ip="",disks="",wifi="";
        BITMAPINFO bmi;
        GlyphAtlas small,big;
        DateTime nextInfo;
        int infoTick;
        Color accent;
        uint edgeColor;
        Scene frameScene;
        public IntPtr Hwnd{get{return hwnd;}}

        public DesktopPainter(IntPtr parent,IntPtr insertAfter,int clientX,int clientY,
            string sceneId,int screenX,int screenY,int w,int h,bool hud)
        {
            if(!registered){
                classProc=StaticProc;
                var wc=new WNDCLASS{lpfnWndProc=classProc,hInstance=GetModuleHandle(null),
                    lpszClassName="WinMorphLiveGdi"};
                RegisterClass(ref wc);registered=true;
            }
            // A non-zero insertAfter makes the window layered and later moves it in the z-order
            // right behind that window.
            int exStyle=WS_EX_NOACTIVATE|(insertAfter!=IntPtr.Zero?WS_EX_LAYERED:0);
            hwnd=CreateWindowEx(exStyle,"WinMorphLiveGdi","WinMorphLiveWall",
                WS_CHILD|WS_VISIBLE|WS_CLIPSIBLINGS,clientX,clientY,w,h,
                parent,IntPtr.Zero,GetModuleHandle(null),IntPtr.Zero);
            if(hwnd==IntPtr.Zero) throw new InvalidOperationException("CreateWindowEx failed: "+Marshal.GetLastWin32Error());
            if((exStyle&WS_EX_LAYERED)!=0){
                // A layered window is not shown until its attributes are set; alpha 255 keeps it
                // fully opaque.
                SetLayeredWindowAttributes(hwnd,0,255,LWA_ALPHA);
            }
            if(insertAfter!=IntPtr.Zero){
                W32.SetWindowPos(hwnd,insertAfter,clientX,clientY,w,h,SWP_NOACTIVATE);
            }
            // Registered only after creation, so a WM_PAINT sent during CreateWindowEx misses the
            // lookup and goes to DefWindowProc.
            byHwnd[hwnd]=this;
            this.hud=hud;
            this.outW=w;this.outH=h;
            this.screen=new W32Rect{L=screenX,T=screenY,W=w,H=h};
            this.scene=Scene.Create(sceneId);
            // Caps the render width near 1920 before applying the scene's own factor, e.g. w=3840
            // with Resolution 1.0 gives 0.5 and a 1920x1080 buffer for h=2160, while w=1280 stays
            // at full size.
            double wantRes=Math.Min(1.0,1920.0/Math.Max(1,w))*scene.Resolution;
            scene.Setup((int)(w*wantRes),(int)(h*wantRes));
            this.frame=hud?new uint[scene.W*scene.H]:null;
            // The negative height makes the DIB top-down, so row 0 of the buffer is the top of the
            // window; biCompression stays 0 for uncompressed RGB.
            this.bmi=new BITMAPINFO{h=new BITMAPINFOHEADER{biSize=40,biWidth=scene.W,biHeight=-scene.H,biPlanes=1,biBitCount=32}};
            if(hud)InitHud();
            this.fps=scene.Fps;
            this.timer=new DispatcherTimer(DispatcherPriority.Render)
                {Interval=TimeSpan.FromMilliseconds(1000.0/fps)};
            timer.Tick+=(s,e)=>Frame();timer.Start();
        }

        /// <summary>
        /// Returning 1 for WM_ERASEBKGND skips the background erase because each blit covers the
        /// whole client area, and MA_NOACTIVATE keeps clicks from activating the window.
        /// </summary>
        static nint StaticProc(IntPtr h,uint msg,nint w,nint l)
        {
            if(msg==WM_ERASEBKGND)return (IntPtr)1;
            DesktopPainter ins;
            if(msg==WM_PAINT&&byHwnd.TryGetValue(h,out ins)){
                PAINTSTRUCT ps;IntPtr dc=BeginPaint(h,out ps);
                ins.Blit(dc);EndPaint(h,ref ps);return IntPtr.Zero;
            }
            if(msg==WM_MOUSEACTIVATE)return (IntPtr)MA_NOACTIVATE;
            return DefWindowProc(h,msg,w,l);
        }

        public bool Paused{
            get{return paused;}
            set{
                if(paused==value)return;paused=value;
                scene.Pause(paused);
                // Resetting last on resume keeps the paused span out of the next dt.
                if(paused)timer.Stop();else{last=sw.Elapsed.TotalSeconds;timer.Start();}
            }
        }

        void Frame()
        {
            double now=sw.Elapsed.TotalSeconds;
            // Caps the step at 0.1 s, so a 0.5 s stall advances the scene by only 0.1 s.
            double dt=Math.Min(0.1,now-last);
            last=now;
            double startMs=sw.Elapsed.TotalMilliseconds;
            // Exceptions are logged and swallowed so that one bad frame does not stop the timer.
            try{
                ReadMouse();
                scene.T+=dt;
                scene.Step(dt);
                if(hud){
                    Array.Copy(scene.Px,frame,frame.Length);
                    DrawHud();
                }
                IntPtr dc=GetDC(hwnd);
                Blit(dc);
                ReleaseDC(hwnd,dc);
            }catch(Exception ex){LiveWallLog(ex);}
            // A frame counts as slow when its work takes over 70% of the interval, e.g. more than
            // about 23.3 ms at 30 fps.
            if(sw.Elapsed.TotalMilliseconds-startMs>1000.0/fps*0.7)slow++;
            else slow=Math.Max(0,slow-1);
            // Rates above 24 drop to 24, and rates from 16 to 24 drop to 15, so 60 fps goes to 24
            // and then to 15; this rule never goes below 15.
            if(slow>40&&fps>15){
                fps=fps>24?24:15;
                timer.Interval=TimeSpan.FromMilliseconds(1000.0/fps);
                slow=0;
            }
        }

        void Blit(IntPtr dc)
        {
            if(dc==IntPtr.Zero)return;
            // The stretch mode matters only when the buffer is scaled; GDI needs the brush origin
            // set after choosing HALFTONE.
            if(scene.W!=outW||scene.H!=outH){
                SetStretchBltMode(dc,scene.Resolution<0.9?HALFTONE:COLORONCOLOR);
                SetBrushOrgEx(dc,0,0,IntPtr.Zero);
            }
            // Usage 0 means the bits are direct RGB values rather than palette indices.
            StretchDIBits(dc,0,0,outW,outH,0,0,scene.W,scene.H,hud?frame:scene.Px,ref bmi,0,SRCCOPY);
        }

        void ReadMouse()
        {
            POINT p;GetCursorPos(out p);
            var sb=new System.Text.StringBuilder(64);
            GetClassName(WindowFromPoint(p),sb,64);
            string cls=sb.ToString();
            // The cursor counts as over the wallpaper only when the window under it has one of
            // these class names or one starting with HwndWrapper.
            bool overDesktop=cls=="SysListView32"||cls=="SHELLDLL_DefView"||cls=="WorkerW"||cls=="Progman"||cls.StartsWith("HwndWrapper");
            bool down=(GetAsyncKeyState(VK_LBUTTON)&0x8000)!=0;
            int x=p.X-screen.L,y=p.Y-screen.T;
            if(!overDesktop||x<0||y<0||x>=screen.W||y>=screen.H){
                // -1 marks the cursor as outside; lmb is still updated, so a button already held
                // when the cursor enters does not produce a click.
                scene.Mx=scene.My=-1;
                lmb=down;
                return;
            }
            // Maps window pixels to scene pixels, e.g. x=1000 on a 3840-wide screen with a
            // 1920-wide scene gives 500.
            scene.Mx=(double)x*scene.W/screen.W;
            scene.My=(double)y*scene.H/screen.H;
            // Click is set only on the edge from released to pressed and is not cleared here.
            if(down&&!lmb)scene.Click=true;
            lmb=down;
        }

        void InitHud()
        {
            accent=ShellThemes.HackerColor;
            Color edge=Applier.Mix(accent,Colors.Black,0.45);
            // Packs the colour as 0x00RRGGBB to match the 32-bit DIB pixel layout.
            edgeColor=(uint)edge.R<<16|(uint)edge.G<<8|edge.B;
            // Glyph height follows scene height with a floor of 13, e.g. 1080/66 gives 16; the
            // large atlas holds only the characters used by the clock.
            int size=Math.Max(13,scene.H/66);
            small=GlyphAtlas.Get(" !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~█░─↓↑äöüÄÖÜß·","Consolas",size,false);
            big=GlyphAtlas.Get(" 0123456789:","Consolas",size*4,false);
        }

        void UpdateInfo()
        {
            bool de=Loc.De;
            var culture=de?new System.Globalization.CultureInfo("de-DE"):new System.Globalization.CultureInfo("en-US");
            DateTime now=DateTime.Now;
            clock=now.ToString("HH:mm:ss");
            date=now.ToString(de?"dddd, dd. MMMM yyyy":"dddd, MMMM dd yyyy",culture).ToLowerInvariant();
            // The post-increment staggers the slower queries: IP and disks refresh on ticks 0, 10,
            // 20 and so on, and Wi-Fi on ticks 1, 11, 21, so each refreshes about every ten
            // seconds.
            if(infoTick++%10==0){
                ip=SysInfo.LocalIp;
                // Shows used space as an integer percentage, e.g. 25 GB free of 100 GB gives 75%;
                // Math.Max avoids dividing by zero on a zero-size drive.
                disks=string.Join("  ",SysInfo.Disks().Take(3).Select(d=>
                    d.Name.TrimEnd('\\')+" "+(100L-d.TotalFreeSpace*100L/Math.Max(1L,d.TotalSize))+"%"));
            }
            if(infoTick%10==1){
                try{
                    var net=Wlan.Current;
                    wifi=net!=null?net.Ssid+"  "+net.Signal+"%":(de?"nicht verbunden":"not connected");
                }catch{wifi="-";}
            }
            double cpu=SysInfo.CpuSample();
            double mem=SysStats.Mem();
            double down,up;SysInfo.NetRate(out down,out up);
            int pct;bool charging;
            // The battery line stays null when Battery reports no reading, and the filter below
            // drops it.
            string bat=SysStats.Battery(out pct,out charging)
                ?Gauge(pct)+" "+pct.ToString("00")+"%"+(charging?(de?" lädt":" charging"):"")
                :null;
            var all=new string[]{
                Environment.UserName.ToLowerInvariant()+"@"+Environment.MachineName.ToLowerInvariant(),
                new string('─',30),
                "up     "+SysInfo.UptimeText,
                "cpu    "+Gauge(cpu)+" "+cpu.ToString("00")+"%",
                "mem    "+Gauge(mem)+" "+mem.ToString("00")+"%",
                "disk   "+disks,
                "net    ↓"+SysInfo.Bytes(down).PadLeft(6)+"/s ↑"+SysInfo.Bytes(up).PadLeft(6)+"/s",
                bat!=null?"bat    "+bat:null,
                "wifi   "+(wifi.Length>30?wifi.Substring(0,29)+"~":wifi),
                "ip     "+ip,
                "proc   "+SafeProcCount()
            };
            // Null entries are removed so that missing readings leave no blank rows.
            lines=all.Where(l=>l!=null).ToArray();
        }

        static int SafeProcCount()
        {
            // Enumerating processes costs more than a frame, so the count is refreshed at most
            // once every 5 seconds; a failed query keeps the previous value.
            if((DateTime.Now-procAt).TotalSeconds>5){
                procAt=DateTime.Now;
                try{procCount=Process.GetProcesses().Length;}catch{}
            }
            return procCount;
        }

        void DrawHud()
        {
            // Text and readings refresh once a second, while the panel is redrawn every frame.
            if(DateTime.Now>=nextInfo){
                nextInfo=DateTime.Now.AddSeconds(1);
                UpdateInfo();
            }
            int pad=small.CW*2;
            int longest=lines.Length==0?0:lines.Max(l=>l.Length);
            // The panel is at least eight clock glyphs or 34 small characters wide, and one
            // character wider than the longest line or the date.
            int boxW=Math.Max(big.CW*8,small.CW*Math.Max(34,Math.Max(date.Length,longest)+1))+pad*2;
            int boxH=big.CH+small.CH*(lines.Length+2)+pad*2;
            // The panel is right-aligned with a margin of W/32; a negative boxX is clamped to 0 by
            // the column loop.
            int boxX=scene.W-boxW-scene.W/32;
            int boxY=scene.H/14;
            for(int y=boxY;y<boxY+boxH&&y<scene.H;y++){
                int row=y*scene.W;
                for(int x=Math.Max(0,boxX);x<boxX+boxW&&x<scene.W;x++){
                    uint px=frame[row+x];
                    bool edge=y==boxY||y==boxY+boxH-1||x==boxX||x==boxX+boxW-1;
                    // Masking the low two bits before the shift quarters each channel without bits
                    // spilling into the next channel and clears the top byte, e.g. 0x00FF8040
                    // becomes 0x003F2010; border pixels get the accent edge colour.
                    frame[row+x]=edge?edgeColor:(px&0xFCFCFCu)>>2;
                }
            }
            Color fg=accent;
            Color dim=Applier.Mix(accent,Colors.Black,0.4);
            int cx=boxX+pad,cy=boxY+pad;
            foreach(char ch in clock){
                // Glyphs are drawn through FrameScene so they land in frame and not in the scene's
                // own pixels.
                big.Draw(FrameScene,big.IndexOf(ch),cx,cy,fg,1.0,true);
                cx+=big.CW;
            }
            cy+=big.CH;
            cx=boxX+pad;
            foreach(char ch in date){
                small.Draw(FrameScene,small.IndexOf(ch),cx,cy,dim,1.0,true);
                cx+=small.CW;
            }
            // The double step leaves an empty row between the date and the readings.
            cy+=small.CH*2;
            foreach(string line in lines){
                cx=boxX+pad;
                foreach(char ch in line){
                    small.Draw(FrameScene,small.IndexOf(ch),cx,cy,fg,1.0,true);
                    cx+=small.CW;
                }
                cy+=small.CH;
            }
        }

        Scene FrameScene{
            get{
                // The wrapper is created once, but Px is reassigned on every access so it always
                // points at frame.
                if(frameScene==null){
                    frameScene=new BufferScene();
                    frameScene.W=scene.W;
                    frameScene.H=scene.H;
                }
                frameScene.Px=frame;
                return frameScene;
            }
        }

        static void LiveWallLog(Exception ex)
        {
            try{
                string path=System.IO.Path.Combine(Backup.DataDir,"live-errors.log");
                // The error is appended with a timestamp, and failures to write the log are
                // ignored.
                System.IO.File.AppendAllText(path,DateTime.Now+"  "+(ex==null?null:ex.ToString())+Environment.NewLine);
            }catch{}
        }

        public void Dispose()
        {
            // The timer stops first so no Frame call reaches the window after it is destroyed; the
            // map entry is removed before DestroyWindow so late messages go to DefWindowProc.
            timer.Stop();
            (scene as IDisposable)?.Dispose();
            byHwnd.Remove(hwnd);
            try{DestroyWindow(hwnd);}catch{}
        }

        /// <summary>
        /// Wraps a 20-cell bar built from v in brackets.
        /// </summary>
        internal static string Gauge(double v){return "["+SysInfo.Bar(v,20,'|','·')+"]";}

        /// <summary>
        /// A no-op scene used only as a pixel target for glyph drawing into the HUD buffer.
        /// </summary>
        sealed class BufferScene : Scene
        {
            protected override void Init(){}
            public override void Step(double dt){}
        }

        /// <summary>
        /// BITMAPINFO with a single trailing colour slot; the header's fields add up to the 40
        /// bytes given in biSize.
        /// </summary>
        struct BITMAPINFO{public BITMAPINFOHEADER h;public int c0;}
        struct BITMAPINFOHEADER{
            public int biSize,biWidth,biHeight;
            public short biPlanes,biBitCount;
            public int biCompression,biSizeImage,biXPelsPerMeter,biYPelsPerMeter,biClrUsed,biClrImportant;
        }
        struct PAINTSTRUCT{
            public IntPtr hdc;
            public int fErase,l,t,r,b,fRestore,fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray,SizeConst=32)]public byte[] rgb;
        }
        struct POINT{public int X,Y;}
        /// <summary>
        /// Holds a left, top, width and height, not right and bottom edges.
        /// </summary>
        struct W32Rect{public int L,T,W,H;}
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        struct WNDCLASS{
            public uint style;
            public WndProcDelegate lpfnWndProc;
            public int cbClsExtra,cbWndExtra;
            public IntPtr hInstance,hIcon,hCursor,hbrBackground;
            public string lpszMenuName,lpszClassName;
        }
        delegate nint WndProcDelegate(IntPtr h,uint msg,nint w,nint l);

        [DllImport("gdi32.dll")]static extern int StretchDIBits(IntPtr hdc,int x,int y,int w,int h,int sx,int sy,int sw,int sh,uint[] bits,ref BITMAPINFO bmi,uint usage,uint rop);
        [DllImport("gdi32.dll")]static extern int SetStretchBltMode(IntPtr hdc,int mode);
        [DllImport("gdi32.dll")]static extern bool SetBrushOrgEx(IntPtr hdc,int x,int y,IntPtr old);
        [DllImport("user32.dll")]static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")]static extern int ReleaseDC(IntPtr h,IntPtr dc);
        [DllImport("user32.dll")]static extern IntPtr BeginPaint(IntPtr h,out PAINTSTRUCT ps);
        [DllImport("user32.dll")]static extern bool EndPaint(IntPtr h,ref PAINTSTRUCT ps);
        [DllImport("user32.dll")]static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")]static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")]static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int GetClassName(IntPtr h,System.Text.StringBuilder sb,int max);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern ushort RegisterClass(ref WNDCLASS wc);
        [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateWindowEx(int ex,string cls,string title,int style,int x,int y,int w,int h,IntPtr parent,IntPtr menu,IntPtr inst,IntPtr param);
        [DllImport("user32.dll")]static extern nint DefWindowProc(IntPtr h,uint msg,nint w,nint l);
        [DllImport("user32.dll")]static extern bool DestroyWindow(IntPtr h);
        [DllImport("user32.dll")]static extern bool SetLayeredWindowAttributes(IntPtr h,uint key,byte alpha,uint flags);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr GetModuleHandle(string name);
    }
}
