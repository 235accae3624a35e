/*
 * Builds an index of bitmap objects from a zipped RIFF document whose form type starts with "CDR".
 * Run loads the root chunk data and the side data streams listed in the archive, then Walk
 * descends every LIST chunk and hands each "obj " list to Object. Object pulls an id and a layer
 * table from the object, either inline in root or from a side stream via Resolve, and records the
 * bitmap resource number. Run writes either sorted id-to-resource pairs or the bare resource set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

sealed class BitmapIndex {
 readonly Dictionary<uint,byte[]> streams=new Dictionary<uint,byte[]>();
 readonly SortedDictionary<uint,uint> images=new SortedDictionary<uint,uint>();
 readonly HashSet<uint> resources=new HashSet<uint>();
 byte[] root;
 /// <summary>
 /// Running total of declared entry sizes across every Read call, capped at 128 MiB.
 /// </summary>
 long loaded;
 int bitmapObjects;
 static uint U(byte[] b,int p){if(p<0||p>b.Length-4)throw new InvalidDataException();return BitConverter.ToUInt32(b,p);}
 static string Tag(byte[] b,int p){if(p<0||p>b.Length-4)throw new InvalidDataException();return Encoding.ASCII.GetString(b,p,4);}

 byte[] Read(ZipArchive z,string name,int limit){
  var e=z.GetEntry(name);
  if(e==null||e.Length<1||e.Length>limit||(loaded+=e.Length)>128L*1024*1024)throw new InvalidDataException();
  using(var s=e.Open()) using(var m=new MemoryStream()){
   var b=new byte[65536];int k;
   while((k=s.Read(b,0,b.Length))!=0){
    // Guards against an entry yielding more bytes than its header declared.
    if(m.Length+k>e.Length||m.Length+k>limit)throw new InvalidDataException();
    m.Write(b,0,k);
   }
   if(m.Length!=e.Length)throw new InvalidDataException();
   return m.ToArray();
  }
 }

 /// <summary>
 /// A 16-byte descriptor holds stream index, byte count and offset. Index uint.MaxValue means the
 /// data sits inline at p+8, at most 8 bytes.
 /// </summary>
 byte[] Resolve(int p,int length){
  if(length!=16)throw new InvalidDataException();
  uint index=U(root,p);
  uint n=U(root,p+4);
  uint o=U(root,p+8);
  byte[] data=index==uint.MaxValue?root:streams[index];
  long at=index==uint.MaxValue?p+8:o;
  if(n>16777216||at<0||at+n>data.LongLength||(index==uint.MaxValue&&n>8))throw new InvalidDataException();
  var r=new byte[n];
  Buffer.BlockCopy(data,(int)at,r,0,(int)n);
  return r;
 }

 void Object(int begin,int end){
  byte[] idData=null,layers=null;
  for(int p=begin;p<end;){
   // Chunks are tag, 4-byte size, then a body padded to even length; s=5 gives next=p+14.
   int s=checked((int)U(root,p+4)),body=p+8,next=checked(body+s+(s&1));
   if(next>end)throw new InvalidDataException();
   var tag=Tag(root,p);
   if(tag=="usdn")idData=Resolve(body,s);
   if(tag=="LIST"&&Tag(root,body)=="lgob")
    for(int q=body+4;q<body+s;){
     int t=checked((int)U(root,q+4)),child=q+8,qn=checked(child+t+(t&1));
     if(qn>body+s)throw new InvalidDataException();
     if(Tag(root,q)=="loda")layers=Resolve(child,t);
     q=qn;
    }
   p=next;
  }
  // Only layer tables whose word at offset 16 equals 5 are read; other objects are silently
  // skipped.
  if(layers==null||U(layers,16)!=5)return;
  uint count=U(layers,4),names=U(layers,8),classes=U(layers,12);
  if(count<1||count>256||names+(long)count*4>layers.Length||classes+(long)count*4>layers.Length)throw new InvalidDataException();
  uint offset=uint.MaxValue;
  // Class entries are read in reverse order to names: with count=3, i=0 pairs classes+8 with
  // names+0. Exactly one class 30 is allowed.
  for(uint i=0;i<count;i++)if(U(layers,checked((int)(classes+(count-1-i)*4)))==30){if(offset!=uint.MaxValue)throw new InvalidDataException();offset=U(layers,checked((int)(names+i*4)));}
  if(offset==uint.MaxValue)throw new InvalidDataException();
  uint resource=U(layers,checked((int)offset+48));
  if(resource==0)throw new InvalidDataException();
  resources.Add(resource);
  bitmapObjects++;
  // An object without "usdn" still counts toward resources and bitmapObjects but gets no id entry.
  if(idData==null)return;
  uint id=U(idData,0);
  if(id==0||images.ContainsKey(id))throw new InvalidDataException();
  images.Add(id,resource);
 }

 void Walk(int begin,int end,int depth){
  if(depth>64)throw new InvalidDataException();
  int p=begin;
  while(p<end){
   int s=checked((int)U(root,p+4)),q=p+8,next=checked(q+s+(s&1));
   if(next>end)throw new InvalidDataException();
   if(Tag(root,p)=="LIST"){
    if(s<4)throw new InvalidDataException();
    // Object reads the "obj " list, and Walk still recurses into it so nested lists are visited
    // too.
    if(Tag(root,q)=="obj ")Object(q+4,p+8+s);
    Walk(q+4,p+8+s,depth+1);
   }
   p=next;
  }
  if(p!=end)throw new InvalidDataException();
 }

 void Run(string input,string output,bool resourceOnly){
  using(var f=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read))
  using(var z=new ZipArchive(f,ZipArchiveMode.Read)){
   root=Read(z,"content/root.dat",16777216);
   if(Tag(root,0)!="RIFF"||U(root,4)!=root.Length-8||Tag(root,8).Substring(0,3)!="CDR")throw new InvalidDataException();
   string text=Encoding.UTF8.GetString(Read(z,"content/dataFileList.dat",65536));
   string[] list=text.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries);
   if(list.Length>256)throw new InvalidDataException();
   // Streams are keyed by line position, so skipping Bitmaps.dat leaves a gap at that index, and
   // Resolve fails on any descriptor that points to it.
   for(uint i=0;i<list.Length;i++){
    string name=list[i].TrimEnd('\r');
    if(name=="Bitmaps.dat")continue;
    if(name.IndexOfAny(new[]{'/','\\',':'})>=0||name=="..")throw new InvalidDataException();
    streams.Add(i,Read(z,"content/data/"+name,64*1024*1024));
   }
   Walk(12,root.Length,0);
   if(resourceOnly?resources.Count==0:images.Count==0)throw new InvalidDataException();
  }
  // CreateNew fails if the output already exists, which Main reports as 1.
  using(var w=new StreamWriter(new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None),new UTF8Encoding(false))){
   if(resourceOnly){
    w.WriteLine("MIVERO-NESTING-RESOURCES-1");
    w.WriteLine("objects="+bitmapObjects);
    // HashSet order is not defined, unlike the sorted image list below.
    foreach(uint r in resources)w.WriteLine(r);
    return;
   }
   w.WriteLine("MIVERO-BITMAP-INDEX-1");
   foreach(var kv in images)w.WriteLine(kv.Key+","+kv.Value);
  }
 }
 static int Main(string[] args){
  // Returns 2 for bad arguments, 1 for any exception, and 0 on success.
  try{if(args.Length!=2&&!(args.Length==3&&args[2]=="--nesting-resources"))return 2;new BitmapIndex().Run(Path.GetFullPath(args[0]),Path.GetFullPath(args[1]),args.Length==3);return 0;}
  catch{return 1;}
 }
}
