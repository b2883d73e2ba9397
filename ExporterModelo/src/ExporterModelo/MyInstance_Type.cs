namespace ExporterModelo
{
    /// <summary>
    /// The values of MyInstance.type under the names the tree writer uses.
    /// </summary>
    public static class MyInstance_Type
    {
        public const int RootInstance = MyInstance.ROOT;
        public const int Element = MyInstance.ELEMENT;
        public const int NestedFamily = MyInstance.INSTANCE;
        public const int RevitFile = MyInstance.LINK;
    }
}
