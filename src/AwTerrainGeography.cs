/*
 * Builds, stores and checks terrain data for a pixel map whose columns wrap and whose rows do not.
 * The data is a biome raster, river grades on the edges between pixels, per-sector biome counts,
 * and passages that give the lowest river grade needed to go between two neighbors of a sector
 * through that sector. Build derives all of it from a raster, a river raster and per-sector pixel
 * spans. Write stores the result together with those inputs, and TryRead returns an instance only
 * when every stored input matches the caller's, otherwise null. GetCrossing and GetPassageMarch
 * binary-search the sorted edge and passage arrays. The remaining classes are mutable war and
 * diplomacy records, with Share splitting a side's credit among its participants.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;

public sealed class AwTerrainGeography
{
    /// <summary>
    /// CompareTo orders by Sector, then From, then To, and ignores Class, so a search key built
    /// with class 0 still finds the stored entry. From is kept below To, and a From of 0 stands for
    /// a path that starts or ends inside the sector.
    /// </summary>
    readonly struct Passage(int sector,int from,int to,byte cls):IComparable<Passage>
    {
        public readonly int Sector=sector,From=from,To=to;
        public readonly byte Class=cls;
        public int CompareTo(Passage other)
        {
            int cmp=Sector.CompareTo(other.Sector);
            if(cmp==0)cmp=From.CompareTo(other.From);
            return cmp==0?To.CompareTo(other.To):cmp;
        }
    }

    /// <summary>
    /// A sector pixel (Local is its index in the sector's pixel list) that borders a pixel of
    /// sector Neighbor, with the river class of the edge between them.
    /// </summary>
    struct Contact{public int Neighbor,Local;public byte Class;}
    /// <summary>
    /// Two adjacent pixels of one sector separated by a river edge of Class; they are joined only
    /// when the grade sweep reaches that class.
    /// </summary>
    struct Link{public int A,B;public byte Class;}

    public const int FormatVersion=3;
    /// <summary>
    /// These are set only after construction, by Build and TryRead, and Write reads them. The
    /// source arrays are the caller's own arrays, kept by reference. sourceRivers holds the
    /// deflate-compressed river raster, or an empty array when none was given.
    /// </summary>
    byte[]? profileKinds, sourceTypes, sourceRivers;
    uint[]? profileCounts;
    int[]? sourceOffsets,sourceCounts,sourceStarts,sourceLengths;
    public const string EntryName="sector_terrain.bin";
    /// <summary>
    /// Shared by all instances and advanced with Interlocked, so every constructed instance gets a
    /// distinct Revision, including the temporary one that Build makes.
    /// </summary>
    static int nextRevision;
    public MapBiomeCatalog Catalog{get;private set;}
    public int Width {get;}
    public int Height {get;}
    public int Revision {get;}
    readonly byte[] biomes;
    /// <summary>
    /// Sorted edge keys: pixel*2 is the edge between a pixel and its east neighbor (wrapping to
    /// column 0), and pixel*2+1 is the edge with the pixel below. edgeClasses holds each key's
    /// river grade, 1..15, at the same index. Only edges that carry a river are stored.
    /// </summary>
    readonly int[] edgeKeys;
    readonly byte[] edgeClasses;
    readonly AwBiomeProfile[] profiles;
    readonly Passage[] passages;
    /// <summary>
    /// An estimate from fixed sizes: 4 bytes per edge key or profile count, 80 per profile and 16
    /// per passage; byte arrays count by their length.
    /// </summary>
    public long RetainedBytes=>biomes.Length+(long)edgeKeys.Length*4+edgeClasses.Length
        +profiles.Length*80L+(profileKinds?.Length??0)+(long)(profileCounts?.Length??0)*4+passages.Length*16L
        +(sourceRivers?.Length??0);
    public int EdgeCount=>edgeKeys.Length;
    public int PassageCount=>passages.Length;
    public int SectorCapacity=>profiles.Length;

    AwTerrainGeography(int width,int height,byte[] biomes,int[] edgeKeys,byte[] edgeClasses,
        AwBiomeProfile[] profiles,Passage[] passages)
    {
        Width=width;Height=height;this.biomes=biomes;this.edgeKeys=edgeKeys;
        this.edgeClasses=edgeClasses;this.profiles=profiles;this.passages=passages;
        // The catalog is captured at construction, and GetBiome and GetBiomeId resolve raster
        // indices through it.
        Catalog=BiomeTexturePalette.Current;
        Revision=Interlocked.Increment(ref nextRevision);
    }

    /// <summary>
    /// Negative ids fail the unsigned compare just like ids that are too large, and both give a
    /// default profile.
    /// </summary>
    public AwBiomeProfile GetProfile(int sectorId)=>(uint)sectorId<(uint)profiles.Length?profiles[sectorId]:default;

    /// <summary>
    /// The raster stores catalog indices, not ids. An index outside the raster or the catalog gives
    /// id 0, and GetBiome below falls back to 7 in the same cases.
    /// </summary>
    public int GetBiomeId(int pixel)=>(uint)pixel<(uint)biomes.Length&&biomes[pixel]<Catalog.Entries.Count
        ?Catalog.Entries[biomes[pixel]].Id:0;

    public byte GetBiome(int pixel)=>(uint)pixel<(uint)biomes.Length&&biomes[pixel]<Catalog.Entries.Count
        ?Catalog.Entries[biomes[pixel]].Gameplay:(byte)7;

    /// <summary>
    /// Columns wrap and rows do not: with Width 10, (-1,2) gives 29, while a y of -1 or Height
    /// gives -1.
    /// </summary>
    public int GlobalPixel(int x,int y)
    {
        if((uint)y>=(uint)Height)return -1;
        x%=Width;if(x<0)x+=Width;
        return y*Width+x;
    }

    /// <summary>
    /// Returns the river class between two 4-adjacent pixels, or 0 when there is no river or the
    /// pixels are not adjacent. A same-row pair maps to the west pixel's east edge, counting the
    /// wrap: with Width 10, pixels 12 and 13 give key 24, and pixels 19 and 10 give key 38. A
    /// vertical pair uses the upper pixel's south edge, key min*2+1.
    /// </summary>
    public byte GetCrossing(int a,int b)
    {
        if(a<0||b<0||a==b)return 0;
        int key;
        if(a/Width==b/Width)
        {
            int ax=a%Width,bx=b%Width;int delta=Math.Abs(ax-bx);
            if(delta!=1&&delta!=Width-1)return 0;
            // When one pixel is in the last column and the other in column 0, the last-column
            // pixel owns the edge; otherwise the smaller index does.
            int west=ax==Width-1&&bx==0?a:bx==Width-1&&ax==0?b:Math.Min(a,b);
            key=west*2;
        }
        else
        {if(Math.Abs(a-b)!=Width)return 0;key=Math.Min(a,b)*2+1;}
        int index=Array.BinarySearch(edgeKeys,key);
        return index<0?(byte)0:edgeClasses[index];
    }

    /// <summary>
    /// Class 0 means no river and a factor of 1. Classes 1..15 scale linearly: RiverAttack runs
    /// from .93 down to .75, RiverAdvance from .9 to .7, and RiverMarch from 1.1 to 1.45, giving
    /// 1.275 at class 8.
    /// </summary>
    public static double RiverAttack(byte riverClass)=>riverClass==0?1:.93-.18*(riverClass-1)/14.0;
    public static double RiverAdvance(byte riverClass)=>riverClass==0?1:.9-.2*(riverClass-1)/14.0;
    public static double RiverMarch(byte riverClass)=>riverClass==0?1:1.1+.35*(riverClass-1)/14.0;
    /// <summary>
    /// Negative neighbor ids become 0, the inside-of-sector endpoint, and the pair is swapped to
    /// match the stored From&lt;To. Pairs joined without crossing a river, and pairs never joined,
    /// have no entry, so the factor is 1.
    /// </summary>
    public double GetPassageMarch(int previousSectorId,int sectorId,int nextSectorId)
    {
        int a=Math.Max(0,previousSectorId),b=Math.Max(0,nextSectorId);
        if(a>b)(a,b)=(b,a);
        var key=new Passage(sectorId,a,b,0);
        int index=Array.BinarySearch(passages,key);
        return index<0?1:RiverMarch(passages[index].Class);
    }

    /// <summary>
    /// Sector id's spans are indices offsets[id]..offsets[id]+counts[id]-1 into starts and lengths,
    /// and each span names a run of raster pixels. Sector 0 gets an empty profile and never gets
    /// passages. Cancellation is checked per sector, per raster row and during passage building.
    /// </summary>
    public static AwTerrainGeography Build(int width,int height,byte[] biomeIds,byte[] riverValues,
        byte[] sectorTypes,int[] offsets,int[] counts,int[] starts,int[] lengths,
        CancellationToken token=default,bool takeBiomeOwnership=false)
    {
        token.ThrowIfCancellationRequested();
        if(width<1||height<1||width>8192||height>8192||biomeIds==null||
            biomeIds.Length!=checked(width*height))
            throw new InvalidDataException("Terrain raster dimensions are invalid.");
        int sectors=sectorTypes.Length;
        if(offsets.Length<sectors||counts.Length<sectors||starts.Length!=lengths.Length)
            throw new InvalidDataException("Terrain sector spans are invalid.");
        // Without takeBiomeOwnership the raster is cloned, so later changes by the caller do not
        // reach this instance.
        byte[] owned=takeBiomeOwnership?biomeIds:(byte[])biomeIds.Clone();
        var catalog=BiomeTexturePalette.Current;
        var profileKinds=new List<byte>();var profileCounts=new List<uint>();
        int[] profileStarts=new int[sectors+1];var profiles=new AwBiomeProfile[sectors];
        // owner maps each pixel to its sector id, or 0 for pixels that are in no span.
        int[] owner=new int[biomeIds.Length];var sectorKindCounts=new uint[catalog.Entries.Count];
        for(int id=1;id<sectors;id++)
        {
            token.ThrowIfCancellationRequested();
            // sectorKindCounts is reused for each sector. owner takes the last sector listed for a cell,
            // and biome bytes beyond the catalog are left out of the profile.
            Array.Clear(sectorKindCounts);int end=checked(offsets[id]+counts[id]);
            if(offsets[id]<0||end>starts.Length)
                throw new InvalidDataException("Terrain sector span range is invalid.");
            for(int i=offsets[id];i<end;i++)
            {
                int pixelEnd=checked(starts[i]+lengths[i]);
                if(starts[i]<0||pixelEnd>biomeIds.Length)
                    throw new InvalidDataException("Terrain pixel range is invalid.");
                for(int p=starts[i];p<pixelEnd;p++)
                {
                    owner[p]=id;if(biomeIds[p]<sectorKindCounts.Length)sectorKindCounts[biomeIds[p]]++;
                }
            }
            profileStarts[id]=profileKinds.Count;
            for(int kind=0;kind<sectorKindCounts.Length;kind++)if(sectorKindCounts[kind]>0)
            {profileKinds.Add((byte)kind);profileCounts.Add(sectorKindCounts[kind]);}
            profileStarts[id+1]=profileKinds.Count;
        }
        byte[] kinds=profileKinds.ToArray();uint[] kindCounts=profileCounts.ToArray();
        for(int id=0;id<sectors;id++)
            profiles[id]=new AwBiomeProfile(kinds,kindCounts,profileStarts[id],profileStarts[id+1]-profileStarts[id],catalog);
        var edgeMap=new Dictionary<int,byte>();
        // River edges are derived only when the river raster has the same size as the biome
        // raster; a value of 100 or more marks a river pixel.
        if(riverValues!=null&&riverValues.Length==biomeIds.Length)
            for(int y=0;y<height;y++)for(int x=0;x<width;x++)
            {
                if(x==0)token.ThrowIfCancellationRequested();
                int p=y*width+x;if(riverValues[p]<100)continue;
                for(int d=0;d<4;d++)
                {
                    // d=0..3 give the offsets down (0,1), right (1,0), down-right (1,1) and
                    // down-left (-1,1), so each pair of river pixels is seen once, from its upper
                    // or left member. x wraps, and rows past the last are skipped.
                    int dx=d==3?-1:d!=0?1:0,dy=d!=1?1:0,nx=(x+dx+width)%width,ny=y+dy;
                    if(ny>=height)continue;
                    int q=ny*width+nx;if(riverValues[q]<100)continue;
                    // The grade falls as the weaker of the two values rises: a minimum of 255
                    // gives 1, 200 gives 1+55*14/155 = 5, and 100 gives 15.
                    byte grade=(byte)(1+(255-Math.Min(riverValues[p],riverValues[q]))*14/155);
                    // A vertical river run blocks east-west moves, so both pixels' east edges are
                    // marked. A horizontal run marks both south edges, except on the last row,
                    // which has no south edges.
                    if(dx==0)
                    {AddEdge(edgeMap,p*2,grade);AddEdge(edgeMap,q*2,grade);}
                    else if(dy==0)
                    {
                        if(y+1<height){AddEdge(edgeMap,p*2+1,grade);AddEdge(edgeMap,q*2+1,grade);}
                    }
                    else
                    {
                        // A diagonal step marks one east edge in the lower row and one south edge
                        // in the upper row. For x=3, y=5, dx=1 these are the east edge of (4,6)
                        // and the south edge of (4,5); for dx=-1, the east edge of (2,6) and the
                        // south edge of (3,5).
                        if(dy>0)
                        {
                            int row=y+1,column=(int)Math.Floor(x+.25+dx*.75);
                            column=(column+width)%width;AddEdge(edgeMap,(row*width+column)*2,grade);
                        }
                        if(dx!=0)
                        {
                            double along=dx>0?.75:.25;
                            int row=(int)Math.Floor(y+.125+dy*along);
                            int column=dx>0?(x+1)%width:x;
                            if(row<height-1)AddEdge(edgeMap,(row*width+column)*2+1,grade);
                        }
                    }
                }
            }
        // The keys are sorted so GetCrossing can binary-search them, and edgeClasses is filled in
        // the same order.
        int[] edgeKeys=new int[edgeMap.Count];edgeMap.Keys.CopyTo(edgeKeys,0);Array.Sort(edgeKeys);
        byte[] edgeClasses=new byte[edgeKeys.Length];
        for(int i=0;i<edgeKeys.Length;i++)edgeClasses[i]=edgeMap[edgeKeys[i]];
        // A temporary instance with no passages, so that BuildPassages can call GlobalPixel and
        // GetCrossing on the final edges.
        var result=new AwTerrainGeography(width,height,owned,edgeKeys,edgeClasses,profiles,[]);
        // Marks each sector that owns either pixel of some river edge. A sector with no such edge
        // would have only class-0 links and contacts, so it could yield no passage above grade 0.
        var shared=new bool[sectors];
        for(int i=0;i<edgeKeys.Length;i++)
        {
            // Recovers both pixels from an edge key: an even key pairs a pixel with its wrapping
            // east neighbor, and an odd key pairs it with the pixel below.
            int pixel=edgeKeys[i]/2,other=(edgeKeys[i]&1)==0?pixel/width*width+(pixel%width+1)%width:pixel+width;
            if(owner[pixel]>0)shared[owner[pixel]]=true;
            if(other<owner.Length&&owner[other]>0)shared[owner[other]]=true;
        }
        var passages=new List<Passage>();
        for(int id=1;id<sectors;id++)if(shared[id]&&sectorTypes[id]==0)
        {token.ThrowIfCancellationRequested();BuildPassages(result,id,owner,sectorTypes,offsets,counts,
            starts,lengths,passages,token);}
        passages.Sort();
        // The final instance holds the sorted passages and keeps the inputs for Write; the river
        // raster is stored deflate-compressed.
        var geography=new AwTerrainGeography(width,height,owned,edgeKeys,edgeClasses,profiles,[.. passages])
        {profileKinds=kinds,profileCounts=kindCounts,sourceTypes=sectorTypes,
         sourceOffsets=offsets,sourceCounts=counts,sourceStarts=starts,
         sourceLengths=lengths
        };
        // A null river raster is stored as an empty array, which TryRead expects when it is given
        // no river raster.
        if(riverValues!=null)
        {
            using var buffer=new MemoryStream();
            using(var deflate=new DeflateStream(buffer,CompressionLevel.Fastest,true))
                deflate.Write(riverValues,0,riverValues.Length);
            geography.sourceRivers=buffer.ToArray();
        }
        else geography.sourceRivers=[];
        return geography;
    }

    /// <summary>
    /// When several river pairs mark the same edge, the highest grade is kept.
    /// </summary>
    static void AddEdge(Dictionary<int,byte> edges,int key,byte grade)
    {if(!edges.TryGetValue(key,out var old)||grade>old)edges[key]=grade;}

    /// <summary>
    /// Union-find root lookup with path halving.
    /// </summary>
    static int Root(int[] parent,int value)
    {while(parent[value]!=value){parent[value]=parent[parent[value]];value=parent[value];}return value;}
    /// <summary>
    /// The smaller index always becomes the root, so the roots do not depend on join order.
    /// </summary>
    static void Join(int[] parent,int a,int b)
    {
        a=Root(parent,a);b=Root(parent,b);
        if(a!=b)parent[Math.Max(a,b)]=Math.Min(a,b);
    }

    /// <summary>
    /// For each pair of this sector's type-0 neighbors, finds the lowest grade g such that some
    /// path through the sector's pixels crosses no river edge above g. Each pair first joined at a
    /// grade above 0 is added as a Passage. Grades are swept upward over one union-find, so joins
    /// accumulate from pass to pass.
    /// </summary>
    static void BuildPassages(AwTerrainGeography geography,int id,int[] owner,byte[] types,
        int[] offsets,int[] counts,int[] starts,int[] lengths,List<Passage> output,
        CancellationToken token)
    {
        var pixels=new List<int>();
        for(int span=offsets[id];span<offsets[id]+counts[id];span++)
            for(int p=starts[span];p<starts[span]+lengths[span];p++)pixels.Add(p);
        var index=new Dictionary<int,int>(pixels.Count);var parent=new int[pixels.Count];
        // index maps a global pixel to its list position. One sector's spans must not overlap, or
        // Add throws ArgumentException.
        for(int i=0;i<pixels.Count;i++){index.Add(pixels[i],i);parent[i]=i;}
        var contacts=new List<Contact>();var links=new List<Link>();
        var neighbors=new SortedSet<int>();
        for(int i=0;i<pixels.Count;i++)
        {
            // Cancellation is checked every 16384 pixels.
            if((i&0x3fff)==0)token.ThrowIfCancellationRequested();
            int p=pixels[i],x=p%geography.Width,y=p/geography.Width;
            for(int d=0;d<4;d++)
            {
                int xx=x+(d==0?-1:d==1?1:0),yy=y+(d==2?-1:d==3?1:0);
                int other=geography.GlobalPixel(xx,yy);if(other<0)continue;
                byte cls=geography.GetCrossing(p,other);
                if(index.TryGetValue(other,out int localOther))
                {
                    // Each internal pair is seen from both of its pixels; acting only from the
                    // lower index adds each join or link once.
                    if(localOther>i)
                    {
                        if(cls==0)Join(parent,i,localOther);
                        else links.Add(new Link{A=i,B=localOther,Class=cls});
                    }
                }
                else
                {
                    // Pixels in no sector, and sectors of other types, are ignored, so passages
                    // only connect type-0 sectors and the inside endpoint 0.
                    int neighbor=owner[other];
                    if(neighbor>0&&types[neighbor]==0)
                    {contacts.Add(new Contact{Neighbor=neighbor,Local=i,Class=cls});neighbors.Add(neighbor);}
                }
            }
        }
        // A sector with no pixels, or with no eligible neighbor, yields no passages.
        if(pixels.Count==0||neighbors.Count==0)return;
        // Pseudo-neighbor 0 stands for a path that starts or ends in this sector. It is anchored
        // at the middle pixel of the list with no river on its edge, and as the smallest id it is
        // always a passage's From.
        neighbors.Add(0);contacts.Add(new Contact{Neighbor=0,Local=pixels.Count/2,Class=0});
        var neighborArray=new int[neighbors.Count];neighbors.CopyTo(neighborArray);
        // result[a*n+b] holds the first grade at which neighbors a<b meet, and 255 while they have
        // not met. For neighbors {0,4,9}, the pair (4,9) sits at 1*3+2 = 5.
        var result=new byte[neighborArray.Length*neighborArray.Length];Array.Fill(result,(byte)255);
        var neighborRoots=new HashSet<int>[neighborArray.Length];for(int i=0;i<neighborRoots.Length;i++)neighborRoots[i]=[];
        // Each pass joins the links of exactly that class, so after grade g every river edge up to
        // g is open. The root sets are rebuilt on each pass because joins change roots.
        for(byte grade=0;grade<=15;grade++)
        {
            token.ThrowIfCancellationRequested();
            if(grade>0)
                foreach(var link in links)if(link.Class==grade)Join(parent,link.A,link.B);
            foreach(var roots in neighborRoots)roots.Clear();
            foreach(var contact in contacts)
                if(contact.Class<=grade)
                    neighborRoots[Array.BinarySearch(neighborArray,contact.Neighbor)].Add(Root(parent,contact.Local));
            for(int a=0;a<neighborArray.Length;a++)
                for(int b=a+1;b<neighborArray.Length;b++)
                {
                    int key=a*neighborArray.Length+b;
                    // Two neighbors meet when a component reached from one of them, across a
                    // boundary edge of class at most g, is also reached from the other.
                    if(result[key]==255&&neighborRoots[a].Overlaps(neighborRoots[b]))
                    {
                        result[key]=grade;
                        // Pairs that meet at grade 0 need no river crossing and are not stored.
                        if(grade>0)output.Add(new Passage(id,neighborArray[a],neighborArray[b],grade));
                    }
                }
        }
    }

    /// <summary>
    /// BinaryWriter writes in little-endian order. The layout is: the magic number and
    /// FormatVersion; width and height; sector, edge and passage counts; sector types and four
    /// length-prefixed span arrays; catalog entries; the raw raster; per-profile kind/count pairs;
    /// edges; passages; and finally the compressed rivers with their length. TryRead reads the same
    /// order, so the two must change together.
    /// </summary>
    public void Write(Stream stream)
    {
        using var writer=new BinaryWriter(stream,System.Text.Encoding.UTF8,true);
        writer.Write(0x41574E47);writer.Write(FormatVersion);writer.Write(Width);writer.Write(Height);
        writer.Write(profiles.Length);writer.Write(edgeKeys.Length);writer.Write(passages.Length);
        // The source fields are set on every instance that Build and TryRead return; the
        // constructor is private, so these are the only ways to get one.
        writer.Write(sourceTypes.Length);writer.Write(sourceTypes);
        WriteArray(writer,sourceOffsets);WriteArray(writer,sourceCounts);
        WriteArray(writer,sourceStarts);WriteArray(writer,sourceLengths);
        writer.Write(Catalog.Entries.Count);
        foreach(var e in Catalog.Entries)
        {writer.Write(e.Id);writer.Write(MapBiomeCatalog.Pack(e.Color));writer.Write(e.Gameplay);}
        writer.Write(biomes);
        for(int id=0;id<profiles.Length;id++)
        {
            // The distinct count is written as a single byte; TryRead reads it back as the number
            // of kind/count pairs that follow.
            writer.Write((byte)profiles[id].DistinctCount);
            for(int i=0;i<profiles[id].DistinctCount;i++)
                {int kind=profiles[id].KindAt(i);
                 writer.Write((byte)kind);writer.Write(profiles[id].Count(kind));}
        }
        for(int i=0;i<edgeKeys.Length;i++){writer.Write(edgeKeys[i]);writer.Write(edgeClasses[i]);}
        for(int i=0;i<passages.Length;i++)
            {writer.Write(passages[i].Sector);writer.Write(passages[i].From);
             writer.Write(passages[i].To);writer.Write(passages[i].Class);}
        writer.Write(sourceRivers.Length);writer.Write(sourceRivers);
    }

    static void WriteArray(BinaryWriter writer,int[] array)
    {
        writer.Write(array.Length);
        for(int i=0;i<array.Length;i++)writer.Write(array[i]);
    }

    /// <summary>
    /// Reads a length-prefixed array as WriteArray wrote it and stops at the first mismatch,
    /// leaving the stream partway through the array.
    /// </summary>
    static bool MatchesArray(BinaryReader reader,int[] array)
    {
        if(reader.ReadInt32()!=array.Length)return false;
        for(int i=0;i<array.Length;i++)if(reader.ReadInt32()!=array[i])return false;
        return true;
    }

    /// <summary>
    /// Any mismatch of header, dimensions, sector types, spans, the current catalog, the raster or
    /// the river raster returns null, and so does any out-of-range value. Profiles, edges and
    /// passages are taken from the stream as stored, not recomputed. If the stream ends early, the
    /// BinaryReader calls throw EndOfStreamException instead of returning null, except in the
    /// chunked raster read.
    /// </summary>
    public static AwTerrainGeography? TryRead(Stream stream,int width,int height,byte[] biomeIds,byte[]? riverValues,
        byte[] sectorTypes,int[] offsets,int[] counts,int[] starts,int[] lengths,
        bool takeBiomeOwnership=false)
    {
        using var reader=new BinaryReader(stream,System.Text.Encoding.UTF8,true);
        if(reader.ReadInt32()!=0x41574E47||reader.ReadInt32()!=FormatVersion||
            reader.ReadInt32()!=width||reader.ReadInt32()!=height)return null;
        int sectorCount=reader.ReadInt32(),edgeCount=reader.ReadInt32(),passageCount=reader.ReadInt32();
        // Counts are bounded before any array is allocated; the edge count cannot exceed
        // width*height*2, the number of possible keys.
        if(sectorCount!=sectorTypes.Length||edgeCount<0||edgeCount>width*height*2||
            passageCount<0||passageCount>width*height*4)return null;
        if(reader.ReadInt32()!=sectorTypes.Length)return null;
        for(int i=0;i<sectorTypes.Length;i++)if(reader.ReadByte()!=sectorTypes[i])return null;
        if(!MatchesArray(reader,offsets)||!MatchesArray(reader,counts)||
            !MatchesArray(reader,starts)||!MatchesArray(reader,lengths))return null;
        var catalog=BiomeTexturePalette.Current;
        int biomeCount=reader.ReadInt32();if(biomeCount!=catalog.Entries.Count)return null;
        foreach(var expected in catalog.Entries)
            if(reader.ReadInt32()!=expected.Id||reader.ReadInt32()!=MapBiomeCatalog.Pack(expected.Color)||
                reader.ReadByte()!=expected.Gameplay)return null;
        // The raster is compared in 64 KB chunks straight from the stream; the same buffer is
        // reused later for the river comparison.
        if(biomeIds==null||biomeIds.Length!=checked(width*height))return null;
        var buffer=new byte[65536];int offset=0;
        while(offset<biomeIds.Length)
        {
            int wanted=Math.Min(buffer.Length,biomeIds.Length-offset),read=0;
            while(read<wanted)
            {int value=reader.Read(buffer,read,wanted-read);if(value<=0)return null;read+=value;}
            for(int i=0;i<read;i++)if(buffer[i]!=biomeIds[offset+i])return null;
            offset+=read;
        }
        var owned=takeBiomeOwnership?biomeIds:(byte[])biomeIds.Clone();
        var kinds=new List<byte>();var kindCounts=new List<uint>();int[] profileStarts=new int[sectorCount+1];
        for(int id=0;id<sectorCount;id++)
        {
            // Profiles are rebuilt in the same shared-array layout that Build uses, and
            // profileStarts[0] stays 0.
            int values=reader.ReadByte();int previous=-1;
            for(int i=0;i<values;i++)
            {
                byte kind=reader.ReadByte();uint count=reader.ReadUInt32();
                // Kinds must strictly increase within a sector, which also rules out duplicates.
                // Each count must be positive and no larger than the pixel count.
                if(kind<=previous||kind>=catalog.Entries.Count||count==0||
                    count>(uint)width*(uint)height)return null;
                kinds.Add(kind);kindCounts.Add(count);previous=kind;
            }
            profileStarts[id+1]=kinds.Count;
        }
        byte[] profileKinds=kinds.ToArray();uint[] profileCounts=kindCounts.ToArray();
        var profiles=new AwBiomeProfile[sectorCount];
        for(int id=0;id<sectorCount;id++)
            profiles[id]=new AwBiomeProfile(profileKinds,profileCounts,profileStarts[id],
                profileStarts[id+1]-profileStarts[id],catalog);
        var keys=new int[edgeCount];var classes=new byte[edgeCount];
        for(int i=0;i<edgeCount;i++)
        {
            keys[i]=reader.ReadInt32();classes[i]=reader.ReadByte();
            // Keys must lie in 0..width*height*2-1 and strictly increase, matching the order
            // GetCrossing searches; classes must be 1..15.
            if(keys[i]<0||keys[i]>=width*height*2||i>0&&keys[i]<=keys[i-1]||
                classes[i]<1||classes[i]>15)return null;
        }
        var passages=new Passage[passageCount];
        for(int i=0;i<passages.Length;i++)
        {
            passages[i]=new Passage(reader.ReadInt32(),reader.ReadInt32(),
                reader.ReadInt32(),reader.ReadByte());
            // A passage needs a sector id of at least 1, From<To below the sector count, and a
            // class of 1..15. Passages must strictly increase in CompareTo order so that
            // GetPassageMarch can binary-search them.
            if(passages[i].Sector<1||passages[i].Sector>=sectorCount||passages[i].From<0||
                passages[i].To>=sectorCount||passages[i].From>=passages[i].To||
                passages[i].Class<1||passages[i].Class>15||i>0&&passages[i].CompareTo(passages[i-1])<=0)
                return null;
        }
        int riverLength=reader.ReadInt32();
        if(riverLength<0||riverLength>width*height*2)return null;
        byte[] rivers=reader.ReadBytes(riverLength);
        // Stored river bytes must be present exactly when the caller passes a river raster. They
        // are then decompressed and compared chunk by chunk, and both extra and missing bytes
        // cause a rejection.
        if(rivers.Length!=riverLength||(riverValues!=null)==(riverLength==0))return null;
        if(riverValues!=null)
        {
            using var rawBytes=new MemoryStream(rivers,false);
            using var raw=new DeflateStream(rawBytes,CompressionMode.Decompress);
            int cursor=0,read;
            while((read=raw.Read(buffer,0,buffer.Length))>0)
            {
                if(cursor>riverValues.Length-read)return null;
                for(int i=0;i<read;i++)if(buffer[i]!=riverValues[cursor+i])return null;
                cursor+=read;
            }
            if(cursor!=riverValues.Length)return null;
        }
        return new AwTerrainGeography(width,height,owned,keys,classes,profiles,passages)
        {profileKinds=profileKinds,profileCounts=profileCounts,sourceTypes=sectorTypes,
         sourceOffsets=offsets,sourceCounts=counts,sourceStarts=starts,sourceLengths=lengths,
         sourceRivers=rivers};
    }
}

/// <summary>
/// A mutable record of one country's side and contribution totals; Share reads Side, Combat,
/// Operations and Support.
/// </summary>
public sealed class AwWarParticipant
{public byte Side;public double Combat,Operations,Support,Benefits;public long JoinedMinute;}

/// <summary>
/// Participants is keyed by country id in a sorted map, so iterating it follows id order.
/// </summary>
public sealed class AwWarEpisode
{
    public long Id,StartedMinute,ClosedMinute;
    public bool Partial;
    public double Pool;
    public long LandCost=25_000,FleetCost=1_500_000_000,AirCost=50_000_000;
    public readonly SortedDictionary<ushort,AwWarParticipant> Participants=[];
    public SortedSet<uint> ActivePairs=[];
    /// <summary>
    /// Returns the participant's fraction of its side's credit, or 0 for a country that is not a
    /// participant. Combat weighs .65, operations .25 and support .10, and negative support counts
    /// as 0. Example: the side has combat 100, support 50 and no operations; a participant with
    /// combat 40 and support 10 gets .65*.4/.65*.9 + .1*10/50 = .36 + .02 = .38.
    /// </summary>
    public double Share(ushort countryId)
    {
        if(!Participants.TryGetValue(countryId,out var participant))return 0;
        double combat=0,operations=0,support=0;
        foreach(var other in Participants.Values)if(other.Side==participant.Side)
        {combat+=other.Combat;operations+=other.Operations;support+=Math.Max(0,other.Support);}
        // If the side has no combat and no operations, the share is 0 even when support exists.
        // Otherwise, with non-negative inputs, the shares on one side add up to 1.
        double weight=(combat>0?.65:0)+(operations>0?.25:0);if(weight==0)return 0;
        double supportWeight=support>0?.10:0;double m=combat>0?.65*participant.Combat/combat:0;
        if(operations>0)m+=.25*participant.Operations/operations;
        m=m/weight*(1-supportWeight);
        return m+(support>0?supportWeight*Math.Max(0,participant.Support)/support:0);
    }
}

/// <summary>
/// A plain record that ties a region to a war through WarId.
/// </summary>
public sealed class AwWarRegion
{public long WarId;public ushort OriginalOwner,CreditedCountry;public double Value;public byte ObjectiveSides;public bool Settled;}

/// <summary>
/// A plain record; RegionIds starts as an empty array rather than null.
/// </summary>
public sealed class AwDiplomacyRequestMemory
{
    public long Day;
    public double Basis;
    public byte Outcome;
    public int FirstRegion;
    public int RegionCount;
    public int[] RegionIds=[];
}

/// <summary>
/// Holds the war and diplomacy maps, which are all sorted, so iteration follows key order; NextId
/// starts at 1.
/// </summary>
public sealed class AwWarDiplomacyState
{
    public long NextId=1;
    public readonly SortedDictionary<long,AwWarEpisode> Episodes=[];
    public readonly SortedDictionary<int,AwWarRegion> Regions=[];
    public readonly SortedDictionary<int,SortedDictionary<ushort,double>> Effort=[];
}
