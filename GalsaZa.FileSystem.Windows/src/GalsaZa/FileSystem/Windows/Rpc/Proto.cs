using System;
using System.IO;

namespace GalsaZa.FileSystem.Windows.Rpc.Proto
{
    /// <summary>
    /// What a shell extension asks the engine for.
    /// </summary>
    internal enum RpcMethod
    {
        /// <summary>Run a context menu command on the items.</summary>
        InvokeCommand = 1,

        /// <summary>Get the thumbnail of an item.</summary>
        GetThumbnail = 2,
    }

    /// <summary>
    /// Request sent by a shell extension over the engine's pipe.
    /// </summary>
    internal class RpcRequest
    {
        public RpcMethod Method { get; set; }

        public Guid CommandGuid { get; set; }

        public string[] Paths { get; set; } = new string[0];

        public uint ThumbnailSize { get; set; }

        public void WriteTo(BinaryWriter writer)
        {
            writer.Write((int)Method);
            writer.Write(CommandGuid.ToByteArray());
            writer.Write(Paths.Length);
            foreach (string path in Paths)
                writer.Write(path);
            writer.Write(ThumbnailSize);
            writer.Flush();
        }

        public static RpcRequest ReadFrom(BinaryReader reader)
        {
            RpcRequest request = new RpcRequest { Method = (RpcMethod)reader.ReadInt32(), CommandGuid = new Guid(reader.ReadBytes(16)) };
            request.Paths = new string[reader.ReadInt32()];
            for (int i = 0; i < request.Paths.Length; i++)
                request.Paths[i] = reader.ReadString();
            request.ThumbnailSize = reader.ReadUInt32();
            return request;
        }
    }

    /// <summary>
    /// Answer of the engine: an HRESULT and, for a thumbnail, the image.
    /// </summary>
    internal class RpcResponse
    {
        public int Status { get; set; }

        public byte[] Data { get; set; } = new byte[0];

        public void WriteTo(BinaryWriter writer)
        {
            writer.Write(Status);
            writer.Write(Data.Length);
            writer.Write(Data);
            writer.Flush();
        }

        public static RpcResponse ReadFrom(BinaryReader reader)
        {
            RpcResponse response = new RpcResponse { Status = reader.ReadInt32() };
            response.Data = reader.ReadBytes(reader.ReadInt32());
            return response;
        }
    }
}
