/*
 * Holds the protocol-buffer file descriptor for the ws messages Advice and AdviceReturn, built
 * once from an embedded serialized descriptor. The static constructor decodes the Base64 text into
 * bytes and hands them to FileDescriptor.InternalBuildGeneratedFileFrom. That method calls back an
 * assigner delegate, which stores the root descriptor and then fills the four internal fields. For
 * each message, these fields hold its descriptor, taken by index from MessageTypes, and a field
 * accessor table naming its properties.
 */
using pb = global::Google.ProtocolBuffers;
using pbc = global::Google.ProtocolBuffers.Collections;
using pbd = global::Google.ProtocolBuffers.Descriptors;
using scg = global::System.Collections.Generic;
namespace ws.Proto {
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static class Advice {
    #region Static variables
    /// <summary>
    /// These four fields are set only inside the assigner delegate, so they stay null until the
    /// static constructor has finished.
    /// </summary>
    internal static pbd::MessageDescriptor internal__static_ws_Advice__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::ws.Advice, global::ws.Advice.Builder> internal__static_ws_Advice__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_ws_AdviceReturn__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::ws.AdviceReturn, global::ws.AdviceReturn.Builder> internal__static_ws_AdviceReturn__FieldAccessorTable;
    #endregion
    #region Descriptor
    public static pbd::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbd::FileDescriptor descriptor;
    
    static Advice() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgxBZHZpY2UucHJvdG8SAndzIqkBCgZBZHZpY2USFQoNY2xpZW50VmVyc2lv",
            "bhgBIAEoCRIPCgdjb250ZW50GAIgASgJEhMKC3Bob25lbnVtYmVyGAMgASgJ",
            "EhUKDWFkdmljZXBpY3R1cmUYBCABKAwSFQoNcGljdHVyZWZvcm1hdBgFIAEo",
            "CRIQCgh1c2VyTmFtZRgGIAEoCRIOCgZvc05hbWUYByABKAkSEgoKcGhvbmVN",
            "b2RlbBgIIAEoCSI0CgxBZHZpY2VSZXR1cm4SDgoGcmVzdWx0GAEgASgIEhQK",
            "DGVycm9yTWVzc2FnZRgCIAEoCQ=="));
      // The descriptor field must be assigned first, because the following lines read MessageTypes
      // through the Descriptor property.
      pbd::FileDescriptor.InternalDescriptorAssigner assigner = delegate(pbd::FileDescriptor root) {
        descriptor = root;
        internal__static_ws_Advice__Descriptor = Descriptor.MessageTypes[0];
        // The names are listed in the Advice message's field order, so each name lines up with the
        // field at the same position.
        internal__static_ws_Advice__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::ws.Advice, global::ws.Advice.Builder>(internal__static_ws_Advice__Descriptor,
                new string[] { "ClientVersion", "Content", "Phonenumber", "Advicepicture", "Pictureformat", "UserName", "OsName", "PhoneModel", });
        // Index 1 assumes AdviceReturn is the second message type in the embedded descriptor.
        internal__static_ws_AdviceReturn__Descriptor = Descriptor.MessageTypes[1];
        internal__static_ws_AdviceReturn__FieldAccessorTable = 
            new pb::FieldAccess.FieldAccessorTable<global::ws.AdviceReturn, global::ws.AdviceReturn.Builder>(internal__static_ws_AdviceReturn__Descriptor,
                new string[] { "Result", "ErrorMessage", });
        return null;
      };
      // The empty array means this descriptor depends on no other proto files.
      pbd::FileDescriptor.InternalBuildGeneratedFileFrom(descriptorData,
          new pbd::FileDescriptor[] {
          }, assigner);
    }
    #endregion
    /// <summary>
    /// The body is empty because this file adds no extensions to the registry.
    /// </summary>
    public static void RegisterAllExtensions(pb::ExtensionRegistry registry) {
    }
  }
}
