using System;
using App.Sync;
using FileSystemAdapter;
using Handlers;
using Interop;
using Xunit;

namespace GalsaZa.FileSystem.Tests
{
    public class InteropTests
    {
        [Fact]
        public void ByteArrayComparerComparesContentAndHashesBySum()
        {
            // The comparer checks contents in order, but its hash is a sum, so {1, 2} and {2, 1}
            // share a hash without being equal.
            ByteArrayComparer comparer = new ByteArrayComparer();

            Assert.True(comparer.Equals(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(comparer.Equals(new byte[] { 1, 2 }, new byte[] { 2, 1 }));
            // Two nulls are equal, but null never equals an empty array. Hashing null throws
            // instead of giving a value.
            Assert.True(comparer.Equals(null, null));
            Assert.False(comparer.Equals(null, new byte[0]));
            Assert.Equal(comparer.GetHashCode(new byte[] { 1, 2 }), comparer.GetHashCode(new byte[] { 2, 1 }));
            Assert.Throws<ArgumentNullException>(() => comparer.GetHashCode(null));
        }

        [Fact]
        public void EnumMappingFindsTheInfoClassOfAStructure()
        {
            Assert.True(EnumMappingAttribute.TryFindEnumValue(typeof(NativeApi.FileIdInfo), out NativeApi.FileInfoByHandleClass idClass));
            Assert.Equal(NativeApi.FileInfoByHandleClass.FileIdInfo, idClass);
            Assert.True(EnumMappingAttribute.TryFindEnumValue(typeof(CloudFilterApi.CF_PLACEHOLDER_STANDARD_INFO), out CloudFilterApi.PlaceholderInfoClass standard));
            Assert.Equal(CloudFilterApi.PlaceholderInfoClass.Standard, standard);

            // A type with no mapping gives false rather than throwing.
            Assert.False(EnumMappingAttribute.TryFindEnumValue(typeof(Guid), out NativeApi.FileInfoByHandleClass _));
            Assert.False(EnumMappingAttribute.HasAttributeForEnumValue(NativeApi.FileInfoByHandleClass.FileNameInfo, typeof(NativeApi.FileIdInfo)));

            // A value that is given is kept even when it is not mapped to the type.
            Assert.False(EnumMappingAttribute.TryResolveEnumValue<NativeApi.FileIdInfo, NativeApi.FileInfoByHandleClass>(NativeApi.FileInfoByHandleClass.FileNameInfo, out NativeApi.FileInfoByHandleClass kept));
            Assert.Equal(NativeApi.FileInfoByHandleClass.FileNameInfo, kept);
        }

        [Fact]
        public void ErrorInfoMapsWin32ErrorsToHResults()
        {
            // Win32 code 2 becomes an HRESULT with the 0x8007 prefix: 2 → 0x80070002, and
            // GetErrorCode gives back 2.
            ErrorInfo notFound = (ErrorInfo)(Win32ErrorFactory)2u;

            Assert.Equal(unchecked((int)0x80070002), notFound.GetCode());
            Assert.Equal(2, notFound.GetErrorCode());
            Assert.True(notFound.IsFailure());
            Assert.Equal(ErrorInfo.Success, (ErrorInfo)(Win32ErrorFactory)0u);
            // HRESULTs with the high bit clear are successes, so 1 counts as success as well as 0.
            Assert.True(((ErrorInfo)1).IsSuccess());
            Assert.Null(ErrorInfo.Success.ToException(null));
            Assert.ThrowsAny<Exception>(() => notFound.ThrowIfFailed("x"));
        }
    
        [Fact]
        public void HResultsMapToOperationStatuses()
        {
            Assert.Equal(OperationStatus.Success, HResultOperationResult.FromHResult(ErrorInfo.Success, 3).Status);
            Assert.Equal(3, HResultOperationResult.FromHResult(ErrorInfo.Success, 3).Count);
            Assert.Null(HResultOperationResult.FromHResult(ErrorInfo.Success).Exception);

            // A known code overrides the fallback status: not found gives NotFound and
            // FileNotFoundException, not FileSystemError.
            HResultOperationResult notFound = HResultOperationResult.FromHResult((ErrorInfo)(Win32ErrorFactory)2u, 0, null, OperationStatus.FileSystemError);
            Assert.Equal(OperationStatus.NotFound, notFound.Status);
            Assert.IsType<System.IO.FileNotFoundException>(notFound.Exception);

            // An unmapped failure takes the fallback status when one is given, and Error when none
            // is.
            Assert.Equal(OperationStatus.Error, HResultOperationResult.FromHResult(ErrorInfo.Failure).Status);
            Assert.Equal(OperationStatus.FileSystemError, HResultOperationResult.FromHResult(ErrorInfo.Failure, 0, null, OperationStatus.FileSystemError).Status);
            Assert.False(HResultOperationResult.FromHResult(ErrorInfo.Failure).IsSuccess);
        }
    }
}
