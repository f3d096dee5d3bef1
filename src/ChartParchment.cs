/*
 * The chart parchment item switches between rolled and unrolled by swapping its mesh, collider
 * size and surface visibility. It opens chart mode when a player looks at it and presses the chart
 * key. On load, the surface gets a render texture through a transparent copy of its material, and
 * Redraw renders the stored chart into that texture, passing ChartMode.Ui only while this item is
 * open. The item's chart is looked up in Plugin.Store by the saveable instance id.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ChartroomAtSea
{
    // The chart parchment item. Its surface draws the chart stored for
    // this item.
    internal sealed class ChartParchment : ShipItem
    {
        /// <summary>
        /// Drawn when the store holds no chart for this id, so redrawing never adds an entry to the
        /// store.
        /// </summary>
        private static readonly ChartData Blank = new ChartData();
        public const string SurfaceName = "chart surface";
        /// <summary>
        /// Any amount above zero means rolled; SetRolled writes exactly 1 or 0.
        /// </summary>
        public bool Rolled { get { return amount > 0; } }
        public UnityEngine.Transform Surface { get; private set; }
        /// <summary>
        /// Without a saveable component the id is 0, so all such items share store key 0.
        /// </summary>
        public int ItemId { get { return saveable ? saveable.instanceId : 0; } }
        public Mesh foldedMesh, unfoldedMesh;
        public Vector3 foldedColliderSize;
        Vector3 unfoldedColliderSize;
        RenderTexture texture;
        Material material;

        /// <summary>
        /// Uses GetOrCreate, unlike Redraw, which only reads from the store with Get.
        /// </summary>
        public ChartData Chart { get { return Plugin.Store.GetOrCreate(ItemId); } }

        public override void OnLoad()
        {
            base.OnLoad();
            Surface = base.transform.Find(SurfaceName);
            // Read on the first load, before SetRolled can change the size, so the collider size as
            // loaded is taken as the unrolled size; a later load may find it already folded.
            if (unfoldedColliderSize == Vector3.zero) unfoldedColliderSize = gameObject.GetComponent<BoxCollider>().size;
            // Applies the loaded amount to the mesh, collider and surface.
            SetRolled(Rolled);
            // The texture check means a second OnLoad reuses the existing texture and material
            // instead of creating new ones.
            if (Surface && !texture)
            {
                texture = ChartRenderer.CreateTexture();
                var renderer = Surface.GetComponent<Renderer>();
                // Draw the marks through a transparent copy of the surface's
                // material.
                material = InkMaterial(renderer.sharedMaterial, texture);
                renderer.sharedMaterial = material;
            }
            Redraw();
        }

        // A copy of the printed material that blends the ink texture over
        // what lies behind it.
        static Material InkMaterial(Material printed, Texture ink)
        {
            var material = new Material(printed) { mainTexture = ink };
            // These Standard-shader settings give premultiplied alpha blending (One,
            // OneMinusSrcAlpha) without depth writes, drawn in the transparent queue at 3000.
            material.SetFloat("_Mode", 2f);            // fade
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = 3000;
            return material;
        }

        public override void OnAltActivate()
        {
            if (!sold)
            {
                // Unsold charts keep the base behaviour.
                base.OnAltActivate();
                return;
            }
            // Never roll up the chart that is open.
            if (ChartMode.Current == this) return;
            SetRolled(!Rolled);
            UISoundPlayer.instance.PlayParchmentSound();
        }
        void SetRolled(bool rolled)
        {
            amount = rolled ? 1f : 0f;
            // The mesh is swapped only when both meshes are assigned, but the collider size always
            // changes.
            if (foldedMesh && unfoldedMesh)
                gameObject.GetComponent<MeshFilter>().sharedMesh = rolled ? foldedMesh : unfoldedMesh;
            gameObject.GetComponent<BoxCollider>().size = rolled ? foldedColliderSize : unfoldedColliderSize;
            if (Surface) Surface.gameObject.SetActive(!rolled);
        }

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();
            // While this chart is open, it shows no outline.
            if (ChartMode.Current == this)
            {
                // Fetched once and cached in the field declared below.
                if (!outlineComponent) outlineComponent = GetComponent<cakeslice.Outline>();
                if (outlineComponent) outlineComponent.enabled = false;
                return;
            }
            // Open the chart with the chart key while looking at it.
            if (sold && !held && !Rolled && IsLookedAt() && pointedAtBy
                && !pointedAtBy.GetHeldItem() && Time.timeScale > 0f && !GameState.inCursorMenu
                && Plugin.ChartKey.Value.IsDown() && Surface && Chart != null)
                ChartMode.Open(this);
        }

        cakeslice.Outline outlineComponent;
        public override void UpdateLookText()
        {
            base.UpdateLookText();
            // Replaces the base look text only in the state where the chart key can open the
            // chart.
            if (sold && !held && !Rolled)
                lookText = "open chart (" + Plugin.ChartKey.Value.ToString() + ")";
        }

        // Re-draws the surface from the held chart (called when edited).
        public void Redraw()
        {
            // Without a surface no texture is made, so nothing is drawn.
            if (!texture) return;
            ChartRenderer.Render(texture, Plugin.Store.Get(ItemId) ?? Blank,
                                 ChartMode.Current == this ? ChartMode.Ui : null);
        }

        public void OnDestroy()
        {
            // Close the chart if it is open, and free the texture and
            // material.
            base.OnDestroy();
            // Chart mode is closed before the texture and material are freed.
            if (ChartMode.Current == this) ChartMode.Close();
            // Release frees the texture's GPU memory before the object itself is destroyed.
            if (texture) { texture.Release(); Destroy(texture); }
            if (material) Destroy(material);
        }
    }
}
