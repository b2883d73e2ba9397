/*
 * Turns an mxScene into a set of binary and JSON files in an output folder, and close produces all
 * of them. mesh0.bin holds packed vertex data and then index data for every mesh. scene.bin and
 * scene.json describe samplers, textures, materials and vertex formats, and view.bin and view.json
 * hold node records, mesh buffer ranges and the scene bounding box. The writers share state
 * through pos fields on scene objects and through the sorted mesh list, so they must run in the
 * order close uses. Every produced path goes into outputFiles.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Globalization;
using System.Linq;

using System.IO.Compression;

using ExporterModelo;

namespace BRINOFEN
{
  class mxMX3Exporter : mxIExporter
  {
    /// <summary>
    /// Fixed en-US culture for number formatting, so JSON decimals use a period whatever the
    /// machine's locale.
    /// </summary>
    private CultureInfo ci;

    mxScene scene;
    String outputFolder;
    String modelFilepath;
    List<String> externalFiles; // Used only when rfa are in the Same folder.
    List<String> auxFiles;
    bool includeRevitFiles; // Also zip the revit files when checking Advanced Settings only.

    /// <summary>
    /// Shared list of produced paths. getOutputFiles returns this same instance, and each writer
    /// adds its path before creating the file.
    /// </summary>
    public List<String> outputFiles;

    /// <summary>
    /// outputFilepath is used as a folder, and every file is created under it with Path.Combine.
    /// Nothing is written until close.
    /// </summary>
    public mxMX3Exporter( mxScene scene, String outputFilepath, String modelFilepath, bool includeRevitFiles = false)
    {
      ci = new CultureInfo("en-us");
      this.scene = scene;
      this.outputFolder = outputFilepath;
      this.modelFilepath = modelFilepath;
      externalFiles = new List<String>();
      auxFiles = new List<String>();
      this.includeRevitFiles = includeRevitFiles;
      this.outputFiles = new List<string>();
    }

    public void open()
    {
    }

    /// <summary>
    /// Writes nothing; mesh data is read from scene.meshes in close.
    /// </summary>
    public void writeMeshes( IList<mxMesh> meshes )
    {
    }

    public IList<String> getOutputFiles()
    {
      return this.outputFiles;
    }

    //-----------------------------------------------------
    // mesh0.bin
    //-----------------------------------------------------
    private void writeMesh0Bin()
    {
      // The layout is every vertex block in mesh order, then every index block in the same order.
      // writeViewBin computes matching offsets from the same sizes, so both must see the list in
      // the same order, which close sorts first.
      IList<mxMesh> meshes = this.scene.meshes;
      int numMeshes = meshes.Count;
      // With no meshes, no file is created and nothing is added to outputFiles.
      if ( numMeshes == 0 )
      {
        return;
      }

      String filepath = Path.Combine(this.outputFolder, "mesh0.bin");
      this.outputFiles.Add(filepath);
      Stream f = new FileStream(filepath, FileMode.Create);

      using (BinaryWriter w = new BinaryWriter(f)) 
      {
        foreach (mxMesh m in meshes)
        {
          // stride is in bytes and each attribute is a 4-byte float, so this is floats per vertex;
          // e.g. position+normal+texcoord gives stride 32, which is 8 floats.
          uint length = m.vertexFormat.stride / 4;
          for ( uint i = 0; i < m.numVertices; ++i )
          {
            uint idx = i * length;
            w.Write( m.vertices[idx] ); // x
            w.Write( m.vertices[idx+1] ); // y
            w.Write( m.vertices[idx+2] ); //z

            // The normal is packed from three floats to three signed bytes plus a zero pad,
            // scaling [-1,1] to [-127,127]. The cast truncates toward zero, so 0.5 becomes 63.
            // This saving is the 8 bytes per vertex that writeViewBin subtracts.
            if(m.vertexFormat.hasNormal) { // nx, ny, nz format RGBA
                w.Write((sbyte)(m.vertices[idx+3] * 127.0));
                w.Write((sbyte)(m.vertices[idx+4] * 127.0));
                w.Write((sbyte)(m.vertices[idx+5] * 127.0));
                w.Write((byte)0);
            }

            // The remaining attributes are copied as floats, starting after position or after
            // position+normal.
            for(int j = m.vertexFormat.hasNormal ? 6 : 3; j < length; j++) {
                w.Write(m.vertices[i*length+j]);
            }
          }

        }

        // Index width per mesh depends on vertex count, not on the largest index: up to 255
        // vertices use 1 byte, up to 65535 use 2, and more use 4. writeViewBin picks the same
        // width.
        foreach( mxMesh m in meshes )
        {
          if ( m.numVertices <= byte.MaxValue ) // 1 byte
          {
            for ( int i = 0; i < ( int )m.numIndices; ++i )
            {
              w.Write((byte)m.indices[i]);
            }
          }
          else if ( m.numVertices <= ushort.MaxValue ) // 2 bytes
          {
            for ( int i = 0; i < ( int )m.numIndices; ++i )
            {
              w.Write((ushort)m.indices[i]);
            }
          }
          else // 4 bytes
          {
            for ( int i = 0; i < ( int )m.numIndices; ++i )
            {
              w.Write( m.indices[i] );
            }
          }
        }

        w.Flush();
        w.Dispose();
      }

      f.Close();
      f.Dispose();
    }


    //-----------------------------------------------------
    // scene.bin
    //-----------------------------------------------------
    private void writeSceneBin()
    {
      // scene.bin is four sections written back to back with no headers: used samplers (4 bytes
      // each), textures with a file (4 bytes each), used unaliased materials (16 bytes each) and
      // used vertex formats (8 bytes each). The matching lists in scene.json use the same filters
      // and order.
      String filepath = Path.Combine(this.outputFolder, "scene.bin");
      this.outputFiles.Add(filepath);
      Stream f = new FileStream(filepath, FileMode.Create);
      
      // The first pass marks which samplers are needed. The sampler index is mipmap*2 + the
      // variable named linear, which is 1 when either axis repeats; e.g. mipmapped and repeating
      // selects sampler 3. This assumes scene.samplers has at least four entries in that order.
      for ( int i = 0; i < scene.textures.Count; ++i )
      {
        mxTexture t = scene.textures[i];

        byte linear = 0;
        byte mipmap = 0;
        if ( t.mipmap )
        {
          mipmap = 1;
        }
        if ( t.wrapU == mxTexture.TextureWrapEnum.REPEAT || t.wrapV == mxTexture.TextureWrapEnum.REPEAT )
        {
          linear = 1;
        }
        scene.samplers[mipmap * 2 + linear].isUsed = true;
      }

      using ( BinaryWriter w = new BinaryWriter(f) )
      {
        int pos = 0;
        for ( int i = 0; i < scene.samplers.Count; ++i )
        {
          mxSampler s = scene.samplers[i];
          if ( s.isUsed )
          {
            // The filter byte is 1 for every sampler; s.linear is not written.
            w.Write((byte)1); // linear = !nearest
            w.Write(s.repeat ? (byte)1 : (byte)0); // wrap;
            w.Write(s.mipmap ? (byte)1 : (byte)0); // mipmap
            w.Write((byte)0);
            // pos numbers the used samplers consecutively, giving the index that texture records
            // refer to below.
            s.pos = pos++;
          }
        }

        pos = 0;
        for ( int i = 0; i < scene.textures.Count; ++i )
        {
          mxTexture t = scene.textures[i];

          // Textures without a file are skipped and keep their earlier pos. serializeTextures uses
          // the same filter, so JSON entries line up with pos.
          if ( t.filepath == string.Empty )
          {
            continue;
          }

          t.pos = pos++;

          byte linear = 0;
          byte mipmap = 0;
          if ( t.mipmap )
          {
            mipmap = 1;
          }
          if ( t.wrapU == mxTexture.TextureWrapEnum.REPEAT || t.wrapV == mxTexture.TextureWrapEnum.REPEAT )
          {
            linear = 1;
          }
          // Finds the sampler by the same mipmap*2 + wrap rule and writes its compacted pos.
          w.Write((byte)scene.samplers[mipmap * 2 + linear].pos );

          // The channel count byte is 4 for RGBA and 3 for anything else, including R.
          if ( t.format == mxTexture.TextureFormatEnum.RGBA )
          {
            w.Write( (byte)4 );
          }
          else
          {
            w.Write( (byte)3 );
          }
          w.Write((byte)0);
          w.Write((byte)0);
        }

        for ( int i = 0; i < scene.materials.Count; ++i )
        {
          mxMaterial m = scene.materials[i];

          // Unused materials and aliased duplicates are dropped. serializeMaterials applies the
          // same filter and assigns pos in this order, and view.bin node records refer to that
          // pos.
          if ( m.isUsed == false || m.aliasOf != null )
          {
            continue;
          }

          // Components in [0,1] scale to bytes by truncation; e.g. 0.5 becomes 127, and
          // transparent 1.0 becomes 255 as alpha.
          w.Write( (byte)( m.diffuse[0] * 255 ) );
          w.Write( (byte)( m.diffuse[1] * 255 ) );
          w.Write( (byte)( m.diffuse[2] * 255 ) );
          w.Write( (byte)( m.transparent * 255 ) );

          if ( m.texture == null )
          {
            // -1 as a 16-bit value marks no texture; otherwise the texture's compacted pos is
            // written.
            w.Write( ( short ) ( -1 ) );
          }
          else
          {
            w.Write( (ushort)m.texture.pos );
          }

          // Ten zero bytes pad the record to 16 bytes.
          w.Write((ushort)0);
          w.Write((ushort)0);
          w.Write((ushort)0);
          w.Write((ushort)0);
          w.Write((ushort)0);
        }

        pos = 0;
        for ( int i = 0; i < scene.vertexFormats.Count; ++i )
        {
          mxVertexFormat v = scene.vertexFormats[i];
          if ( v.isUsed )
          {
            v.pos = pos++;

            if ( v.primitive == (uint)mxVertexFormat.POINTS )
            {
              w.Write((byte)0);
            }
            else if ( v.primitive == (uint)mxVertexFormat.LINES )
            {
              w.Write((byte)1);
            }
            else if ( v.primitive == (uint)mxVertexFormat.TRIANGLES )
            {
              w.Write((byte)4);
            }

            // Attribute slot bytes are normal 0, texcoord 7 and color 1, or -1 when absent. Four
            // zero bytes then end the 8-byte record.
            w.Write((sbyte)( v.hasNormal ? 0 : -1 ));
            w.Write( (sbyte)(v.hasTexCoord ? 7 : -1) );
            w.Write((sbyte)(v.hasColor ? 1 : -1));
            w.Write((ushort)0);
            w.Write((ushort)0);
          }
        }

        w.Flush();
        w.Close();
      }

      f.Close();
      f.Dispose();
    }

    //-----------------------------------------------------
    // view.bin
    //-----------------------------------------------------
    private void writeViewBin()
    {
      // view.bin holds an 8-byte header with the node and mesh counts, one 88-byte record per
      // node, then one 20-byte record per mesh. It reads material pos set by serializeMaterials,
      // so writeSceneJson must run first. It also widens scene.bbox for writeViewJson.
      String filepath = Path.Combine(this.outputFolder, "view.bin");
      this.outputFiles.Add(filepath);
      Stream f = new FileStream(filepath, FileMode.Create);

      using ( BinaryWriter w = new BinaryWriter(f) )
      {
        w.Write((UInt32)scene.nodes.Count);
        w.Write((UInt32)scene.meshes.Count);

        int pos = 0;
        UInt32 binOffsetMesh0 = 0;
        // m.pos becomes the mesh's index in the sorted list, and each node record uses it.
        for ( int i = 0; i < scene.meshes.Count; ++i )
        {
          mxMesh m = scene.meshes[i];
          m.pos = i;
          // This precomputes the total vertex byte size so index offsets start after all vertex
          // data. Formats with normals subtract 8 bytes per vertex because normals shrink from 12
          // bytes to 4.
          UInt32 vertexLength = m.vertexFormat.stride * m.numVertices;
          if ( m.vertexFormat.hasNormal )
          {
            vertexLength = (m.vertexFormat.stride - 8) * m.numVertices;
          }
          binOffsetMesh0 += vertexLength;
        }

        // Reposition the layers inside their nodes so the nodes can use their
        // regular index as id.
        pos = 0;
        // The first pass numbers layers that have nodes, in list order. This matches
        // serializeLayers, which lists only layers with nodes.
        for ( int i = 0; i < scene.layers.Count; ++i )
        {
          mxLayer l = scene.layers[i];
          if ( l.nodes.Count == 0 )
          {
            continue;
          }

          for ( int j = 0; j < l.nodes.Count; ++j )
          {
            l.nodes[j].Layer = pos;
          }
          pos += 1;
        }

        pos = 0;
        // The second pass renumbers, counting only layers with isUsed set. Nodes in layers it
        // skips keep the number from the first pass.
        for ( int i = 0; i < scene.layers.Count; ++i )
        {
          mxLayer l = scene.layers[i];

          if(l.isUsed == false ) {
            continue;
          }

          for ( int j = 0; j < l.nodes.Count; ++j )
          {
            l.nodes[j].Layer = pos;
          }
          pos += 1;
        }

        // Node record: material pos, layer, mesh pos, element id, flags, 6 bbox floats and 12
        // transform floats, 88 bytes in all.
        for ( int i = 0; i < scene.nodes.Count; ++i )
        {
          mxNode n = scene.nodes[i];
          mxMaterial m = n.Material;
          // An aliased material resolves to the kept material, whose pos is the one listed in
          // scene.json.
          if ( m.aliasOf != null )
          {
            m = m.aliasOf;
          }

          w.Write((ushort)m.pos);
          w.Write((ushort)n.Layer);
          w.Write((UInt32)n.Mesh.pos);
          w.Write((UInt32)n.elementId);
          UInt32 flags = 0;
          // Bit 30 marks nodes without a transform.
          if ( n.HasTransform == false )
          {
            flags |= (1 << 30);
          }

          // Bit 29 marks opaque nodes: those whose material has no texture or a texture that is
          // not RGBA.
          Boolean isOpaque = true;
          if ( n.Material.texture != null && n.Material.texture.format == mxTexture.TextureFormatEnum.RGBA )
          {
            isOpaque = false;
          }

          if ( isOpaque == true )
          {
            flags |= (1 << 29);
          }

          // Function is shifted left by 25 bits into the top of flags.
          flags |= (UInt32)( n.Function << (32 - 7) );
          w.Write(flags);

          // BBox entries 0-2 are minimums and 3-5 are maximums, as the Min/Max merge into
          // scene.bbox shows.
          n.computeBBox();
          float[] bbox = n.BBox;

          scene.bbox[0] = Math.Min(bbox[0], scene.bbox[0]);
          scene.bbox[1] = Math.Min(bbox[1], scene.bbox[1]);
          scene.bbox[2] = Math.Min(bbox[2], scene.bbox[2]);

          scene.bbox[3] = Math.Max(bbox[3], scene.bbox[3]);
          scene.bbox[4] = Math.Max(bbox[4], scene.bbox[4]);
          scene.bbox[5] = Math.Max(bbox[5], scene.bbox[5]);

          w.Write(n.BBox[0]);
          w.Write(n.BBox[1]);
          w.Write(n.BBox[2]);
          w.Write(n.BBox[3]);
          w.Write(n.BBox[4]);
          w.Write(n.BBox[5]);
          
          // Indices 3, 7, 11 and 15 of the transform are not written, which leaves 12 floats.
          w.Write(n.Transform[0]);
          w.Write(n.Transform[1]);
          w.Write(n.Transform[2]);

          w.Write(n.Transform[4]);
          w.Write(n.Transform[5]);
          w.Write(n.Transform[6]);

          w.Write(n.Transform[8]);
          w.Write(n.Transform[9]);
          w.Write(n.Transform[10]);

          w.Write(n.Transform[12]);
          w.Write(n.Transform[13]);
          w.Write(n.Transform[14]);
        }

        // binOffset walks the vertex blocks from 0, while binOffsetMesh0 continues from the end of
        // all vertex data, mirroring the two passes in writeMesh0Bin. Example: meshes with 100 and
        // 50 vertices of stride 24 take 1600 and 800 bytes, so the first index block starts at
        // 2400.
        UInt32 binOffset = 0;
        for ( int i = 0; i < scene.meshes.Count; ++i )
        {
          mxMesh m = scene.meshes[i];

          UInt32 length = m.vertexFormat.stride * m.numVertices;
          if ( m.vertexFormat.hasNormal )
          {
            length = (m.vertexFormat.stride - 8) * m.numVertices;
          }

          // Same width rule as writeMesh0Bin; e.g. 300 vertices and 900 indices give 2-byte
          // indices and an 1800-byte index block.
          byte indexBytes = 1;
          if ( m.numVertices <= byte.MaxValue )
          {
            indexBytes = 1;
          }
          else if ( m.numVertices <= ushort.MaxValue )
          {
            indexBytes = 2;
          }
          else
          {
            indexBytes = 4;
          }

          // Mesh record: vertex format pos, index width, vertex offset and length, and index
          // offset and length, 20 bytes in all.
          w.Write((ushort)m.vertexFormat.pos);
          w.Write((ushort)indexBytes);
          w.Write(binOffset);
          w.Write(length);
          
          binOffset += length;

          UInt32 length2 = m.numIndices * indexBytes;
          w.Write(binOffsetMesh0);
          w.Write(length2);

          binOffsetMesh0 += length2;
        }

        w.Flush();
        w.Close();
      }

      f.Close();
      f.Dispose();
    }

    public void addExternalFiles( string filepath )
    {
      this.externalFiles.Add( filepath );
    }

    public void addAuxFiles( string filepath )
    {
      this.auxFiles.Add( filepath );
    }

    public void addExternalFiles( IList<string> filepaths )
    {
      this.externalFiles.AddRange( filepaths );
    }

    public void close()
    {
      // Sorting by vertex count, largest first, must happen before any writer runs, because the
      // mesh0.bin order, m.pos and the view.bin offsets all follow this list.
      this.scene.meshes = this.scene.meshes.OrderByDescending( (mxMesh mesh) => { return mesh.numVertices; }).ToList();
      this.writeMesh0Bin();

      // Merges equal materials. For each material that is not already an alias, the first later
      // equal one becomes its alias and its isUsed is folded into the kept material, so only the
      // kept one is written and counted.
      for ( int i = 0; i <  this.scene.materials.Count - 1; ++i )
      {
        mxMaterial m = this.scene.materials[i];
        if(m.aliasOf != null ) {//the equal was already found, skip iteration and keep looping
          continue;
        }

        for ( int j = i + 1; j < this.scene.materials.Count; ++j )
        {
          if ( m.isEqual( this.scene.materials[j] ) )
          {
            this.scene.materials[j].aliasOf = m;
            m.isUsed = m.isUsed || this.scene.materials[j].isUsed; // mark original as used if the equal one was used.
            this.scene.materials[j].isUsed = false;
            break;
          }
        }
      }

      // Each texture is converted into the output folder. On success its format is set from the
      // channel count (more than 3 means RGBA) and filepath points at the new file, which later
      // names and sizes are read from. A texture that fails keeps its original path.
      if (this.scene.needExportTextures)
      {
        IList<String> textures = new List<string>();
        foreach (var t in this.scene.textures)
        {
          String outputFilepath;
          int channels;
          if (mxImage.ProcessImage(t.filepath, this.outputFolder, out outputFilepath, out channels))
          {
            textures.Add(outputFilepath);
            if (channels > 3)
            {
              t.format = mxTexture.TextureFormatEnum.RGBA;
            }
            else
            {
              t.format = mxTexture.TextureFormatEnum.RGB;
            }

            t.filepath = outputFilepath;
          }
        }

        this.outputFiles.AddRange(textures);
      }

      // Order matters here. writeSceneBin assigns sampler, texture and vertex format pos, and
      // writeSceneJson assigns material pos. writeViewBin needs both, and writeViewJson reads the
      // sizes of files already written.
      this.writeSceneBin();
      this.writeSceneJson();

      this.writeViewBin();
      this.writeViewJson();


      // The Revit model and external files are listed only when includeRevitFiles is set;
      // auxiliary files are always listed.
      if (includeRevitFiles)
      {
        this.outputFiles.AddRange(this.externalFiles);
        this.outputFiles.Add(this.modelFilepath);
      }

      this.outputFiles.AddRange(this.auxFiles);
    }

    public void cleanup( )
    {
    }

    public void writeViewJson()
    {
      // Reads the byte lengths of mesh0.bin, view.bin, bim.json and view.xml from the output
      // folder. FileInfo.Length throws FileNotFoundException for a file that does not exist, so
      // all four must be present when this runs.
      String filepath = Path.Combine(this.outputFolder, "view.json");
      this.outputFiles.Add(filepath);
      using (StreamWriter w = new StreamWriter(new FileStream(filepath, FileMode.Create)))
      {
        FileInfo info = new FileInfo(Path.Combine(this.outputFolder, "mesh0.bin"));

        w.Write("{\n");
        w.Write("\"buffers\":[\n" +
                "  {\n" +
                "    \"byteLength\":" + info.Length.ToString() + ",\n" +
                "    \"meshes\":" + this.scene.meshes.Count + "\n" +
                "  }\n" +
                "],\n");

        info = new FileInfo(Path.Combine(this.outputFolder, "view.bin"));
        // bbox uses the totals built up in writeViewBin, so this must run after it.
        w.Write("\"view.bin\":{\n" +
                "  \"nodes\":" + this.scene.nodes.Count.ToString() + ",\n" +
                "  \"bbox\":[" + this.scene.bbox[0].ToString("F4", ci) + "," + this.scene.bbox[1].ToString("F4", ci) + "," + this.scene.bbox[2].ToString("F4", ci) + "," +
                              this.scene.bbox[3].ToString("F4", ci) + "," + this.scene.bbox[4].ToString("F4", ci) + "," + this.scene.bbox[5].ToString("F4", ci) + "],\n" +
                "  \"byteLength\":" + info.Length.ToString() + "\n" +
                "},\n");

        info = new FileInfo(Path.Combine(this.outputFolder, "bim.json"));
        w.Write("\"bim.json\":{\n" +
                "  \"byteLength\":" + info.Length.ToString() + "\n" +
                "},\n");

          info = new FileInfo(Path.Combine(this.outputFolder, "view.xml"));
          w.Write("\"view.xml\":{\n" +
              "  \"byteLength\":" + info.Length.ToString() + "\n" +
              "}\n");

          w.Write("}\n");

        w.Close();
        w.Dispose();
      }
    }

    public void writeSceneJson()
    {
      // Each serialize helper returns a JSON fragment ending in a comma, except serializeScene,
      // which is written last before the closing brace.
      String filepath = Path.Combine(this.outputFolder, "scene.json");
      this.outputFiles.Add(filepath);

      using (StreamWriter w = new StreamWriter(new FileStream(filepath, FileMode.Create)))
      {
        w.Write("{\n");

        w.Write("\"version\":\"" + GlobalVars.MXVERSION + "\",\n");
        w.Write("\"source\":\"" + Path.GetFileName(this.modelFilepath) + "\",\n");
        w.Write("\"plugin\":\"modelorevit-" + GlobalVars.VERSION + "\",\n");
        // In a custom format, / is replaced by the current culture's date separator, so this text
        // can vary by machine.
        w.Write("\"date\":\"" + DateTime.Now.ToString("dd/MM/yyyy") + "\",\n");

        w.Write(serializeCamera(scene));
        w.Write(serializeTextures(scene));
        w.Write(serializeMaterials(scene));
        w.Write(serializeVertexFormats(scene));
        w.Write(serializeSamplers(scene));
        w.Write(serializeMeshes(scene));
        w.Write(serializeLayers(scene));
        w.Write(serializeScene(scene));
        w.Write("}");

        w.Flush();
        w.Close();
      }
    }

    private String serializeCamera(mxScene scene)
    {
      String strView = String.Empty;
      // Only the first view is used. at is the target point eye + viewDirection × distance, and
      // phi and theta are the elevation and azimuth of the reversed direction; e.g. direction
      // (0,-0.6,-0.8) gives phi ≈ 0.92730 and theta ≈ 1.57080.
      mxView view = scene.views[0];
      double[] at = new double[3] {view.eye[0] + view.viewDirection[0] * view.distance,
                view.eye[1] + view.viewDirection[1] * view.distance,
                view.eye[2] + view.viewDirection[2] * view.distance };
      double phi = Math.Asin(-view.viewDirection[2]);
      double theta = Math.Atan2(-view.viewDirection[1], -view.viewDirection[0]);
      // Perspective views write fov and others write height; the name has backslashes and quotes
      // escaped.
      strView += "\"view\":{\n" +
        "  \"name\": \"" + view.name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\n" +
        (view.isPerspective ?
          "  \"fov\":" + view.fov.ToString("F2", this.ci) + ",\n" :
          "  \"height\":" + view.height.ToString("F2", this.ci) + ",\n") +
        "  \"at\": [" + at[0].ToString("F2", this.ci) + "," + at[1].ToString("F2", this.ci) + "," + at[2].ToString("F2", this.ci) + "],\n" +
        "  \"distance\":" + view.distance.ToString("F2", this.ci) + ",\n" +
        "  \"phi\":" + phi.ToString("F5", this.ci) + ",\n" +
        "  \"theta\":" + theta.ToString("F5", this.ci) + "\n" +
        "},\n";
      return strView;
    }

    private String serializeTextures(mxScene scene)
    {
      // Lists textures with a file in the same order that scene.bin numbers them. byteLength is
      // read from the file on disk, so the path must exist.
      String strTextures = "\"textures\": [";
      bool first = true;
      for ( int i = 0; i < scene.textures.Count; ++i )
      {
        mxTexture t = scene.textures[i];
        if(t.filepath == string.Empty )
        {
          continue;
        }

        if(!first)
        {
          strTextures += ",\n";
        }
        else
        {
          strTextures += "\n";
        }
        first = false;
        String texName = Path.GetFileName(t.filepath);
        FileInfo info = new FileInfo(t.filepath);
        strTextures += "  {\n" +
          "    \"name\":\"" + texName + "\",\n" +
          "    \"byteLength\":" + info.Length.ToString("G", ci) + "\n" +
          "  }";
      }
      strTextures += "\n],\n";

      return strTextures;
    }

    private String serializeMaterials(mxScene scene)
    {
      // Assigns material pos while listing. writeViewBin relies on these values, so this must run
      // before it.
      String strMaterials = "\"materials\": [\n";
      int pos = 0;
      var first = true;
      for ( int i = 0; i < scene.materials.Count; ++i )
      {
        mxMaterial m = scene.materials[i];

        if(m.isUsed==false || m.aliasOf!=null )
        {
          continue;
        }

        if ( !first )
        {
          strMaterials += ",\n";
        }
        first = false;
        strMaterials += "  \"" + scene.materials[i].name + "\"";
        m.pos = pos++;
      }

      strMaterials += "\n],\n";
      return strMaterials;
    }

    private String serializeMeshes(mxScene scene)
    {
      // Same buffers block as writeViewJson, so mesh0.bin must already exist.
      FileInfo info = new FileInfo(Path.Combine(this.outputFolder, "mesh0.bin"));

      String output = "";
      output += "\"buffers\":[\n" +
              "  {\n" +
              "    \"byteLength\":" + info.Length.ToString() + ",\n" +
              "    \"meshes\":" + scene.meshes.Count + "\n" +
              "  }\n" +
              "],\n";

      return output;
    }

    private String serializeLayers(mxScene scene)
    {
      // Lists only layers that have nodes, matching the first numbering pass in writeViewBin;
      // color is always white.
      String output = "";
      bool first = true;

      output += "\"layers\":[\n";
      for ( int i = 0; i < scene.layers.Count; ++i )
      {
        mxLayer l = scene.layers[i];

        if ( l.nodes.Count == 0 )
        {
          continue;
        }

        if ( first == false )
        {
          output += ",\n";
        }

        first = false;
        output += "  {\n" +
                "    \"name\":\"" + l.name + "\",\n" +
                "    \"visible\":" + ( l.visible ? "true" : "false" ) + ",\n" +
                "    \"color\": [1.0, 1.0, 1.0]\n" +
                "  }";
      }
      output += "\n],\n";

      return output;
    }


    private String serializeVertexFormats(mxScene scene)
    {
      // Names each used format by the pos that writeSceneBin assigned, e.g. vf0, vf1.
      String output = "\"attributes\": [\n";
      bool first = true;
      for ( int i = 0; i < scene.vertexFormats.Count; ++i )
      {
        mxVertexFormat v = scene.vertexFormats[i];

        if(v.isUsed == false)
        {
          continue;
        }

        if ( !first )
        {
          output += ",\n";
        }

        first = false;
        output += "  \"vf" + v.pos.ToString("G", this.ci) + "\"";
      }
      output += "\n],\n";
      return output;
    }

    private String serializeSamplers(mxScene scene)
    {
      // Lists the used sampler names in the same order as their pos.
      String output = "\"samplers\": [\n";
      bool first = true;
      for ( int i = 0; i < scene.samplers.Count; ++i )
      {
        mxSampler s = scene.samplers[i];

        if(s.isUsed==false)
        {
          continue;
        }

        if(!first)
        {
          output += ",\n";
        }
        first = false;

        output += "  \"" + s.name + "\"";
      }
      output += "\n],\n";

      return output;
    }

    private String serializeScene(mxScene scene)
    {
      // The unit is fixed as feet, and the node count matches the view.bin header.
      String output = "";
      output += "\"scene\": {\n" +
        "  \"unit\":\"feet\",\n" +
        "  \"nodes\":" + scene.nodes.Count.ToString() + "\n" +
        "}\n";

      return output;
    }
  }
}
