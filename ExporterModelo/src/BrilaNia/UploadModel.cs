using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrilaNia {
	[DataContract]
	public class UploadResponse {
		[DataMember]
		public int field1 = 999;
	}

	[DataContract]
	public class UploadModel {
		[DataMember(Name = "id")]
		public string id { get; set; }

		[DataMember]
		public UploadUrl[] uploadUrls;
	}//class

	[DataContract]
	public class UploadModelData {
		[DataMember]//raw from the JSON response
		public UploadModel uploadModel { get; set; }
	}//class

	/// <summary>
	/// Wraps the response nesting data, then uploadModel, then id and uploadUrls.
	/// </summary>
	[DataContract]
	public class UploadSessionMX3 {
		[DataMember]//raw from the JSON response
		public UploadModelData data { get; set; }
    }//class
}//namespace
