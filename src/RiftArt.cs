using UnityEngine;

namespace Tides
{
    // Ícones dos mapas da Fenda e da brasa: usa a arte que o cliente tiver,
    // com um fallback quando ela falta.
    public static class RiftArt
    {
        /// A chave do ícone que o ItemDef pede e este cliente tem. Sem nenhuma, vale
        /// o fallback; para outros itens, null.
        public static string Icon(ItemDef d)
        {
            if (d == null) return null;
            // The last key in each chain is returned without checking, so hgmap items and the
            // ember item always get a non-null icon key.
            if (d.Kind == "hgmap") return Art2D.Tex("hgmap") ? "hgmap" : Art2D.Tex("dmap_4") ? "dmap_4" : "map_icons_c_4";
            if (d.Id == "ember") return Art2D.Tex("ember") ? "ember" : "essence_4";
            return null;
        }
    }
}
