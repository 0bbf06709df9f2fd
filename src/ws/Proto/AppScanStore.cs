/*
 * Builds the protocol buffer file descriptor for the ws messages AppScanStore, AppCache and
 * Applist from embedded serialized descriptor bytes, once, in the static constructor. It then
 * caches each message's descriptor and field accessor table in the internal static fields. The
 * message classes read these fields for reflection-style access, so this class must be initialized
 * first, which the runtime guarantees on first static access.
 */
#pragma warning disable 1591, 0612
#region Designer generated code

using pb = global::Google.ProtocolBuffers;
using pbc = global::Google.ProtocolBuffers.Collections;
using pbd = global::Google.ProtocolBuffers.Descriptors;
using scg = global::System.Collections.Generic;
namespace ws.Proto {
  #region Messages
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static class AppScanStore {
    #region Static variables
    internal static pbd::MessageDescriptor internal__static_ws_AppScanStore__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::ws.AppScanStore, global::ws.AppScanStore.Builder> internal__static_ws_AppScanStore__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_ws_AppCache__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::ws.AppCache, global::ws.AppCache.Builder> internal__static_ws_AppCache__FieldAccessorTable;
    internal static pbd::MessageDescriptor internal__static_ws_Applist__Descriptor;
    internal static pb::FieldAccess.FieldAccessorTable<global::ws.Applist, global::ws.Applist.Builder> internal__static_ws_Applist__FieldAccessorTable;
    #endregion
    #region Descriptor
    public static pbd::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbd::FileDescriptor descriptor;
    #endregion
    /// <summary>
    /// Leaves the registry unchanged because none of these messages declare extensions.
    /// </summary>
    public static void RegisterAllExtensions(pb::ExtensionRegistry registry) {
    }
    
    static AppScanStore() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          "ChJBcHBTY2FuU3RvcmUucHJvdG8SAndzIl4KDEFwcFNjYW5TdG9yZRINCgV0b3RhbBgBIAEoBRISCgp1cGRh" +
          "dGVUaW1lGAIgASgJEg8KB3ZlcnNpb24YAyABKAUSGgoEYm9keRgEIAMoCzIMLndzLkFwcENhY2hlIkcKCEFw" +
          "cENhY2hlEg8KB1BhY2thZ2UYASABKAkSDAoEbmFtZRgCIAEoCRIcCgdjb250ZW50GAMgAygLMgsud3MuQXBw" +
          "bGlzdCJSCgdBcHBsaXN0EhEKCXNob3J0ZGVzYxgBIAEoCRIOCgZmb2xkZXIYAiABKAkSEAoIaXNEZWxldGUY" +
          "AyABKAgSEgoKZGV0YWlsZGVzYxgEIAEoCQ==");
      // The library invokes this callback with the parsed root descriptor. It fills the cached
      // fields before InternalBuildGeneratedFileFrom returns.
      pbd::FileDescriptor.InternalDescriptorAssigner assigner = delegate(pbd::FileDescriptor root) {
        descriptor = root;
        // MessageTypes is indexed in declaration order, so 0, 1 and 2 must stay aligned with
        // AppScanStore, AppCache and Applist in the serialized bytes.
        internal__static_ws_AppScanStore__Descriptor = Descriptor.MessageTypes[0];
        // The property names are paired with the descriptor's fields by position. Reordering this
        // array would bind accessors to the wrong fields.
        internal__static_ws_AppScanStore__FieldAccessorTable =
            new pb::FieldAccess.FieldAccessorTable<global::ws.AppScanStore, global::ws.AppScanStore.Builder>(internal__static_ws_AppScanStore__Descriptor,
                new string[] { "Total", "UpdateTime", "Version", "Body", });
        internal__static_ws_AppCache__Descriptor = Descriptor.MessageTypes[1];
        internal__static_ws_AppCache__FieldAccessorTable =
            new pb::FieldAccess.FieldAccessorTable<global::ws.AppCache, global::ws.AppCache.Builder>(internal__static_ws_AppCache__Descriptor,
                new string[] { "Package", "Name", "Content", });
        internal__static_ws_Applist__Descriptor = Descriptor.MessageTypes[2];
        internal__static_ws_Applist__FieldAccessorTable =
            new pb::FieldAccess.FieldAccessorTable<global::ws.Applist, global::ws.Applist.Builder>(internal__static_ws_Applist__Descriptor,
                new string[] { "Shortdesc", "Folder", "IsDelete", "Detaildesc", });
        // Returning null means no extension registry is needed to finish building this file.
        return null;
      };
      // The empty array states that this descriptor depends on no other proto files.
      pbd::FileDescriptor.InternalBuildGeneratedFileFrom(descriptorData,
          new pbd::FileDescriptor[] {
          }, assigner);
    }
  }

  #endregion
  
}

#endregion Designer generated code
