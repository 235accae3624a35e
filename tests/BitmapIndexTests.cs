/*
 * Tests the BitmapIndex program end to end: each test builds a zip drawing from hand-assembled
 * RIFF chunks, runs the program's entry point in-process, and checks the exit code and the output
 * file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

public class BitmapIndexTests {
 /// <summary>
 /// xUnit creates a new instance per test, so each test gets its own empty temp directory.
 /// </summary>
 readonly string dir=Directory.CreateTempSubdirectory().FullName;
 static byte[] Cat(params byte[][] parts)=>parts.SelectMany(x=>x).ToArray();
 static byte[] Ints(params uint[] v)=>v.SelectMany(BitConverter.GetBytes).ToArray();
 /// <summary>
 /// A chunk is its ASCII tag, then the body length as a uint, then the body.
 /// </summary>
 static byte[] Chunk(string tag,params byte[][] body){var b=Cat(body);return Cat(Encoding.ASCII.GetBytes(tag),Ints((uint)b.Length),b);}
 static byte[] List(string type,params byte[][] kids)=>Chunk("LIST",Cat(Encoding.ASCII.GetBytes(type),Cat(kids)));
 // A bitmap object: usdn and loda are 16-byte references; index 0xFFFFFFFF keeps the value inline.
 static byte[] Obj(byte[] usdn,uint lodaAt)=>List("obj ",usdn==null?new byte[0]:Chunk("usdn",usdn),List("lgob",Chunk("loda",Ints(1,56,lodaAt,0))));
 static byte[] Inline(uint id)=>Ints(uint.MaxValue,4,id,0);
 // loda record: count 2, names at 20, classes at 28; class entry 0 (30) pairs with name 1, whose resource sits at 4+48.
 static byte[] Loda(uint type,uint resource)=>Ints(0,2,20,28,type,0,4,30,0,0,0,0,resource+100,resource);
 /// <summary>
 /// Four 56-byte loda records sit at offsets 0, 56, 112 and 168, followed by the uint 9 at offset
 /// 224.
 /// </summary>
 static readonly byte[] Data=Cat(Loda(5,7),Loda(5,8),Loda(4,6),Loda(5,7),Ints(9));
 /// <summary>
 /// The first object's usdn points to 4 bytes at offset 224 of stream 1, which hold 9. The next two
 /// carry ids 3 and 5 inline, and the last has no usdn.
 /// </summary>
 static readonly byte[][] Objects={Obj(Ints(1,4,224,0),0),Obj(Inline(3),56),Obj(Inline(5),112),Obj(null,168)};
 // The data stream is listed after Bitmaps.dat, so objects reach it as stream 1.
 string Drawing(string name,params byte[][] objects){
  string path=Path.Combine(dir,"in.zip");
  using(var z=ZipFile.Open(path,ZipArchiveMode.Create)){
   void Put(string entry,byte[] b){using(var s=z.CreateEntry(entry).Open())s.Write(b);}
   Put("content/root.dat",Chunk("RIFF",Encoding.ASCII.GetBytes("CDR9"),Cat(objects)));
   Put("content/dataFileList.dat",Encoding.UTF8.GetBytes("Bitmaps.dat\r\n"+name+"\n"));
   Put("content/data/"+name,Data);
  }
  return path;
 }
 string Out=>Path.Combine(dir,"out.txt");
 /// <summary>
 /// The entry point's return value is the exit code.
 /// </summary>
 static int Run(params string[] args)=>(int)Assembly.Load("BitmapIndex").EntryPoint.Invoke(null,new object[]{args});

 [Fact]
 public void IndexListsBitmapsWithImageIdsSortedById(){
  Assert.Equal(0,Run(Drawing("d.dat",Objects),Out));
  var lines=File.ReadAllLines(Out);
  Assert.EndsWith("-BITMAP-INDEX-1",lines[0]);
  // Id 3 pairs with resource 8 and id 9 with 7. The object with id 5 uses a type-4 record and does
  // not appear.
  Assert.Equal(new[]{"3,8","9,7"},lines.Skip(1));
 }

 [Fact]
 public void NestingResourcesCountsBitmapsAndListsDistinctResources(){
  Assert.Equal(0,Run(Drawing("d.dat",Objects),Out,"--nesting-resources"));
  var lines=File.ReadAllLines(Out);
  Assert.EndsWith("-NESTING-RESOURCES-1",lines[0]);
  // Three objects use type-5 records, and their resources 7, 8 and 7 give two distinct values.
  Assert.Equal(new[]{"objects=3","7","8"},lines.Skip(1));
 }

 [Fact]
 public void WrongArgumentsExitTwoWithoutOutput(){
  string input=Drawing("d.dat",Objects);
  Assert.Equal(2,Run(input));
  Assert.Equal(2,Run(input,Out,"--other"));
  Assert.False(File.Exists(Out));
 }

 [Fact]
 public void ExistingOutputIsRefusedAndKept(){
  File.WriteAllText(Out,"keep");
  Assert.Equal(1,Run(Drawing("d.dat",Objects),Out));
  Assert.Equal("keep",File.ReadAllText(Out));
 }

 [Theory]
 [InlineData("a/d.dat",0)]
 [InlineData("..",0)]
 [InlineData("d.dat",1)]
 [InlineData("d.dat",2)]
 [InlineData("d.dat",3)]
 public void RefusedDrawingExitsOneWithoutOutput(string name,int objects){
  // Case 1 repeats id 3, case 2 lacks a usdn, and case 3 declares a 100-byte usdn longer than its
  // 16-byte body.
  byte[][] drawing=objects switch{
   1=>new[]{Obj(Inline(3),0),Obj(Inline(3),56)},
   2=>new[]{Obj(null,0)},
   3=>new[]{List("obj ",Cat(Encoding.ASCII.GetBytes("usdn"),Ints(100),Inline(3)))},
   _=>Objects};
  Assert.Equal(1,Run(Drawing(name,drawing),Out));
  Assert.False(File.Exists(Out));
 }
}
