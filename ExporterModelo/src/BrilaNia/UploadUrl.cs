using System.Runtime.Serialization;

namespace BrilaNia {
	/// <summary>
	/// One signed upload link of the multi-file upload: the file name it is for and the address the
	/// file is PUT to.
	/// </summary>
	[DataContract]
	public class UploadUrl {
		[DataMember]
		public string filename { get; set; }
		[DataMember]
		public string url { get; set; }
	}//class
}//namespace
