/*
 * Stores one camera frame as a small binary file and reads it back. Write serializes the header
 * fields and BGRA pixels to a temp file, then swaps it in for camera-frame.bin. Read checks size,
 * magic, version and dimensions before building the record. Matches tells whether a frame answers
 * a given camera request and is less than 3 seconds old.
 */
using System;
using System.IO;
namespace TorpedoControl
{
    public sealed record CameraFrame(string Session,string RequestId,long CameraId,DateTime Utc,
        int Width,int Height,byte[] Bgra)
    {
        public const int MaxWidth=640,MaxHeight=640;
        public static string PathAt(string folder)=>Path.Combine(folder,"camera-frame.bin");
        public void Write(string folder)
        {
            Validate();Directory.CreateDirectory(folder);
            // The temp name is unique per call, so a half-written file never appears under the
            // real name; the finally block removes any temp file left after a failure.
            string file=PathAt(folder),tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                using(var f=File.Create(tmp))using(var w=new BinaryWriter(f))
                {w.Write(0x52495441);w.Write(1);w.Write(Session);w.Write(RequestId);w.Write(CameraId);
                    w.Write(Utc.Ticks);w.Write(Width);w.Write(Height);w.Write(Bgra.Length);w.Write(Bgra);}
                if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
            }finally{if(File.Exists(tmp))File.Delete(tmp);}
        }
        public static CameraFrame Read(string folder)
        {
            using var f=new FileStream(PathAt(folder),FileMode.Open,FileAccess.Read,
                FileShare.Read|FileShare.Write|FileShare.Delete);
            // Rejects files larger than a 640x640 BGRA frame plus 512 bytes for the header, before
            // anything is parsed.
            if(f.Length>MaxWidth*MaxHeight*4+512) throw new IOException("Кадр слишком большой");
            using var r=new BinaryReader(f);
            if(r.ReadInt32()!=0x52495441||r.ReadInt32()!=1)throw new IOException("Неизвестный формат кадра");
            string session=r.ReadString(),rid=r.ReadString();long id=r.ReadInt64();
            DateTime utc=new DateTime(r.ReadInt64(),DateTimeKind.Utc);
            int width=r.ReadInt32(),height=r.ReadInt32(),n=r.ReadInt32();
            // The pixel byte count must equal width*height*4; for example, 320x240 needs exactly
            // 307200 bytes.
            if(width<1||width>MaxWidth||height<1||height>MaxHeight||n!=width*height*4)
                throw new IOException("Неверный размер кадра");
            var frame=new CameraFrame(session,rid,id,utc,width,height,r.ReadBytes(n));frame.Validate();return frame;
        }
        public bool Matches(CameraRequest request,DateTime now)=>request.Enabled&&Session==request.Session&&
            RequestId==request.Id&&CameraId==request.CameraId&&Math.Abs((now-Utc).TotalSeconds)<3;
        private void Validate()
        {
            if(Session.Length!=32||RequestId.Length!=32||Width is<1 or>MaxWidth||
                Height is<1 or>MaxHeight||Bgra.Length!=Width*Height*4)throw new IOException("Повреждённый кадр камеры");
        }
    }
}
