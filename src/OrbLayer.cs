/*
 * Puts a 64x64 RGBA picture on a child sprite of the orb, with its alpha faded to a disk by Clip.
 * Apply checks the bytes, builds the sprite and texture once, and re-uploads only when given a new
 * array. LateUpdate then tracks the collider that Apply stored. Portrait passes no collider and
 * instead pins the sprite to a disk.
 */
using UnityEngine;

// Draws the picture on top of an orb. A child that doesn't even exist when
// there's nothing to show, not a disabled one you'd still have to think about.
// 64x64 in.
public class OrbLayer : MonoBehaviour
{
    private SpriteRenderer face;
    private Texture2D texture;
    private byte[] last;       // byte[] has identity equality, so this is "a different picture"
    private Collider2D body;

    // Fades the picture's alpha to nothing outside the orb's circle.
    public static byte[] Clip(byte[] data)
    {
        byte[] pixel = (byte[])data.Clone();
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float dx = x - 31.5f;
                float dy = y - 31.5f;
                // Full alpha within 31.5 pixels of the centre, fading to none at 32.5: pixel
                // (0,31) is 31.504 away and keeps 99.6%, while corner (0,0) goes clear.
                float cover = Mathf.Clamp01(32.5f - Mathf.Sqrt(dx * dx + dy * dy));
                // Four bytes per pixel with alpha last, so data needs at least 16384 bytes.
                int alpha = 4 * (y * 64 + x) + 3;
                pixel[alpha] = (byte)Mathf.RoundToInt(data[alpha] * cover);
            }
        }
        return pixel;
    }

    public void Apply(byte[] data, Collider2D col)
    {
        body = col;
        if (!OrbWire.Valid(data))
        {
            if (face) face.enabled = false;
            last = null;
            return;
        }
        if (!face)
        {
            face = new GameObject("OrbPNG").AddComponent<SpriteRenderer>();
            face.transform.SetParent(transform, false);
            face.sortingLayerName = "MostFront";
            face.sortingOrder = 100;
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;   // or the picture's own border smears to the edge
            face.sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), Vector2.one * 0.5f, 64);
        }
        // Changes made inside an array that was already applied don't show.
        if (!ReferenceEquals(last, data))
        {
            texture.LoadRawTextureData(Clip(data));
            texture.Apply();
            last = data;
        }
        face.enabled = true;
    }

    // Puts the picture over a disk sprite, fitted to the sprite's bounds.
    public void Portrait(byte[] data, SpriteRenderer disk)
    {
        Apply(data, null);
        if (last == null) return;
        face.gameObject.layer = disk.gameObject.layer;
        face.sortingLayerID = disk.sortingLayerID;
        face.sortingOrder = disk.sortingOrder + 100;
        Bounds disc = disk.sprite.bounds;
        face.transform.localPosition = disc.center;
        // At 64 pixels per unit the sprite is one unit wide, so this makes it span the disk's
        // smaller side.
        face.transform.localScale = Vector3.one * Mathf.Min(disc.size.x, disc.size.y);
    }

    // Follows the body in world space and keeps the picture upright.
    private void LateUpdate()
    {
        if (!face || !body || last == null) return;
        face.enabled = body.enabled;
        Bounds box = body.bounds;
        face.transform.position = box.center;
        face.transform.rotation = Quaternion.identity;
        // lossyScale every frame: the orb's size can change.
        float scale = Mathf.Abs(transform.lossyScale.x);
        // Dividing out the parent's scale makes the world width match the collider: width 2 under
        // scale 4 gives 0.5.
        if (scale > 0.001f) face.transform.localScale = Vector3.one * box.size.x / scale;
    }

    private void OnDestroy()
    {
        // Runtime-made sprites and textures outlive their GameObject unless destroyed.
        if (face) Destroy(face.sprite);
        if (texture) Destroy(texture);
    }
}
