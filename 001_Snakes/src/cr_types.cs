using System.Runtime.InteropServices;

/// <summary>Datei im Chunk-Format der cr-Bibliothek (nur als Zeiger verwendet).</summary>
internal struct CRChunkFile_s {
}

/// <summary>Block einer Chunk-Datei der cr-Bibliothek (nur als Zeiger verwendet).</summary>
internal struct CRChunkBlock_s {
}

/// <summary>Datensatz einer Netzoperation der cr-Bibliothek: Client-Socket und Fehler-Flag.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct cr_simple_net_op_t {
    public uint sock;
    public int fail;
}
