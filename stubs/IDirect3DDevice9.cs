// Stand-in for Direct3D 9's device, a renderer that is not rebuilt here: the program only stores a pointer to it.
public struct IDirect3DDevice9
{
}
