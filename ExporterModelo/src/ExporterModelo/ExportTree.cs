/*
 * Writes a tree of MyInstance objects to a file as indented, XML-like tags, two spaces per level
 * of depth. write opens the file and emits the root. writeInstanceBody then walks each instances
 * list. For each child it calls writeInstanceBegin, and only for a child that has children of its
 * own it recurses and then calls writeInstanceEnd. Every tag goes through the one StreamWriter
 * that is passed down.
 */
using System.IO;
using System.Text;

namespace ExporterModelo
{
  public class ExportTree
  {
    /// <summary>
    /// FileMode.Create creates the file or truncates an existing one; the root is written at depth
    /// 0 and its children at depth 1.
    /// </summary>
    public static void write(string outputFilePath, MyInstance rootInstance)
    {
      var stream = new FileStream(outputFilePath, FileMode.Create);

      var depth = 0;

      using (var s = new StreamWriter(stream))
      {
        writeInstanceBegin(s, rootInstance, depth);

        // The end tag is written only when there are children, which matches writeInstanceBegin
        // closing the tag with " />" when instanceCount is 0. The two tests must agree, or the
        // tags go unmatched.
        if (rootInstance.instances.Count > 0)
        {
          writeInstanceBody(s, rootInstance, depth);
          writeInstanceEnd(s, rootInstance, depth);
        }
      }

      stream.Dispose();
    }

    public static void writeInstanceBegin(StreamWriter s, MyInstance instance, int depth)
    {
      var tempStrBuilder = new StringBuilder(256);
      for (int i = 0; i < depth; ++i)
      {
        tempStrBuilder.Append("  ");
      }
      s.Write(tempStrBuilder.ToString());

      // The builder that held the indentation is cleared and reused for the attributes, which are
      // appended after the tag name and id.
      tempStrBuilder.Clear();
      int nodeCount = instance.nodes.Count;
      int instanceCount = instance.instances.Count;
      switch (instance.type)
      {
        // Example: an ELEMENT with id 7, family F, level L1, a function whose ToString is 2, 3
        // nodes and no children, at depth 2, gives four spaces and then <element id=7 family='F'
        // level='L1' function=2 nodes=3 instances=0 />.
        case MyInstance.ELEMENT:
          tempStrBuilder.Append(" family='").Append(instance.bimInfo.family).Append("'");
          tempStrBuilder.Append(" level='").Append(instance.bimInfo.level).Append("'");
          tempStrBuilder.Append(" function=").Append(instance.bimInfo.function.ToString());
          tempStrBuilder.Append(" nodes=").Append(nodeCount.ToString());
          tempStrBuilder.Append(" instances=").Append(instanceCount.ToString());
          break;

        // INSTANCE writes only its node count, yet it can still have children and then opens with
        // " >".
        case MyInstance.INSTANCE:
          tempStrBuilder.Append(" nodes=").Append(nodeCount.ToString());
          break;

        case MyInstance.LINK:
          tempStrBuilder.Append(" nodes=").Append(nodeCount.ToString()).Append(" instances=").Append(instanceCount.ToString());
          break;
      }
      if (instanceCount != 0)
      {
        tempStrBuilder.Append(" >\n");
      }
      else
      {
        tempStrBuilder.Append(" />\n");
      }

      var tempStr = new StringBuilder(256);
      switch (instance.type)
      {
        case MyInstance.ROOT:
          s.Write("<root>");
          break;

        case MyInstance.ELEMENT:
          tempStr.Append("<element id=").Append(instance.id).Append(tempStrBuilder);
          s.Write(tempStr.ToString());
          break;

        case MyInstance.INSTANCE:
          tempStr.Append("<instance id=").Append(instance.id).Append(tempStrBuilder);
          s.Write(tempStr.ToString());
          break;

        case MyInstance.LINK:
          tempStr.Append("<link id=").Append(instance.id).Append(tempStrBuilder);
          s.Write(tempStr.ToString());
          break;

        default: break;
      }
    }

    public static void writeInstanceEnd(StreamWriter s, MyInstance instance, int depth)
    {
      var tempStr = new StringBuilder(32);

      for (int i = 0; i < depth; ++i)
      {
        tempStr.Append("  ");
      }
      s.Write(tempStr.ToString());

      switch (instance.type)
      {
        case MyInstance.ROOT:
          s.Write("</root>\n");
          break;

        case MyInstance.ELEMENT:
          s.Write("</element>\n");
          break;

        case MyInstance.INSTANCE:
          s.Write("</instance>\n");
          break;

        case MyInstance.LINK:
          s.Write("</link>\n");
          break;

        default: break;
      }
    }

    public static void writeInstanceBody(StreamWriter s, MyInstance instance, int depth)
    {
      // depth is a value parameter, so the increment reaches only this call and the calls below
      // it; the recursion makes one call per tree level.
      ++depth;
      foreach (var child in instance.instances)
      {
        writeInstanceBegin(s, child, depth);

        if (child.instances.Count > 0)
        {
          writeInstanceBody(s, child, depth);
          writeInstanceEnd(s, child, depth);
        }
      }
    }
  }
}
