/*
 * Builds the file descriptor for four compliance message types from embedded serialized bytes.
 * That descriptor depends on the well-known Timestamp descriptor, which is passed in so its types
 * can be resolved. Each CLR message type is then bound to its parser and to its property names, in
 * the descriptor's order. Those message classes look up their own descriptors by index through
 * this class's Descriptor.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using System;
using System.Linq;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Alrivio.Agent.V1 {
  /// <summary>
  /// Holds the file descriptor that the four compliance message types use for reflection and JSON
  /// formatting.
  /// </summary>
  public static class ComplianceReflection {

    #region Descriptor

    /// <summary>File descriptor for alrivio/agent/v1/compliance.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first access to the class, so every reader of Descriptor shares one instance.
    /// </summary>
    static ComplianceReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiJtc3Bjb3JleC9hZ2VudC92MS9jb21wbGlhbmNlLnByb3RvEhFtc3Bjb3Jl",
            "eC5hZ2VudC52MRofZ29vZ2xlL3Byb3RvYnVmL3RpbWVzdGFtcC5wcm90byJb",
            "ChFDbWRDb21wbGlhbmNlU2NhbhIPCgdzY2FuX2lkGAEgASgJEg8KB3NjYW5u",
            "ZXIYAiABKAkSEQoJYmVuY2htYXJrGAMgASgJEhEKCWFyZ3NfanNvbhgEIAEo",
            "CSKFAwoVQ29tcGxpYW5jZVJlcG9ydEV2ZW50Eg8KB3NjYW5faWQYASABKAkS",
            "JgoCYXQYAiABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEg8KB3Nj",
            "YW5uZXIYAyABKAkSEQoJYmVuY2htYXJrGAQgASgJEg8KB3Byb2ZpbGUYBSAB",
            "KAkSDgoGc3RhdHVzGAYgASgJEg0KBXNjb3JlGAcgASgBEg0KBXRvdGFsGAgg",
            "ASgNEg4KBnBhc3NlZBgJIAEoDRIOCgZmYWlsZWQYCiABKA0SDwoHZXJyb3Jl",
            "ZBgLIAEoDRIVCg1ub3RhcHBsaWNhYmxlGAwgASgNEhAKCHdhcm5pbmdzGA0g",
            "ASgNEhMKC3N1Z2dlc3Rpb25zGA4gASgNEhIKCmR1cmF0aW9uX3MYDyABKA0S",
            "FQoNZXJyb3JfbWVzc2FnZRgQIAEoCRI2CghmaW5kaW5ncxgRIAMoCzIkLm1z",
            "cGNvcmV4LmFnZW50LnYxLkNvbXBsaWFuY2VGaW5kaW5nIkYKF0NvbXBsaWFu",
            "Y2VQcm9ncmVzc0V2ZW50Eg8KB3NjYW5faWQYASABKAkSCwoDcGN0GAIgASgN",
            "Eg0KBXBoYXNlGAMgASgJIoMBChFDb21wbGlhbmNlRmluZGluZxIPCgdydWxl",
            "X2lkGAEgASgJEg0KBXRpdGxlGAIgASgJEhAKCHNldmVyaXR5GAMgASgJEg4K",
            "BnJlc3VsdBgEIAEoCRITCgtyZW1lZGlhdGlvbhgFIAEoCRIXCg9mcmFtZXdv",
            "cmtzX2pzb24YBiABKAliBnByb3RvMw=="));
      // The GeneratedClrTypeInfo entries must follow the order of message types in the descriptor
      // bytes, and each name array must follow its message's field order. Reordering either one
      // binds properties to the wrong fields. The Timestamp descriptor in the dependency array
      // lets references to that imported file resolve.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Alrivio.Agent.V1.CmdComplianceScan), global::Alrivio.Agent.V1.CmdComplianceScan.Parser, new[]{ "ScanId", "Scanner", "Benchmark", "ArgsJson" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Alrivio.Agent.V1.ComplianceReportEvent), global::Alrivio.Agent.V1.ComplianceReportEvent.Parser, new[]{ "ScanId", "At", "Scanner", "Benchmark", "Profile", "Status", "Score", "Total", "Passed", "Failed", "Errored", "Notapplicable", "Warnings", "Suggestions", "DurationS", "ErrorMessage", "Findings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Alrivio.Agent.V1.ComplianceProgressEvent), global::Alrivio.Agent.V1.ComplianceProgressEvent.Parser, new[]{ "ScanId", "Pct", "Phase" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Alrivio.Agent.V1.ComplianceFinding), global::Alrivio.Agent.V1.ComplianceFinding.Parser, new[]{ "RuleId", "Title", "Severity", "Result", "Remediation", "FrameworksJson" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
