/*
 * A see-through preview of a car, drawn with a transparent material and a disabled collider. The
 * builder subclass uses the parameterless constructor and sets itself up.
 */
using UnityEngine;

public class GhostCar : VisibleCar
{
    /// <summary>
    /// Needs GameCar.selectedCar. Copies its anchor, axis and size, then shifts the anchor by
    /// CountMoves so the preview shows where that car would end up at the target cell. The prefab's
    /// own rotation is used, not the computed one.
    /// </summary>
    public GhostCar(
        GameObject entityPrefab,
        int field_x,
        int field_y)
    {
        this.field_x = GameCar.selectedCar.field_x;
        this.field_y = GameCar.selectedCar.field_y;
        isHorizontal = GameCar.selectedCar.isHorizontal;
        size = GameCar.selectedCar.size;
        int move_x = 0, move_y = 0;

        CountMoves(ref move_x, ref move_y, field_x, field_y);

        this.field_x += move_x;
        this.field_y += move_y;

        Vector3 position = new Vector3();
        int rotation = 0;
        SetPositionAndRotations(entityPrefab, ref position, ref rotation);
        Entity = GameObject.Instantiate(entityPrefab, position, entityPrefab.transform.rotation);
        Entity.name = "GhostCar";
        MakeTransparent(0.35f);
        Entity.GetComponent<Collider>().enabled = false;
    }
    public GhostCar()
    {
    }

    /// <summary>
    /// alpha runs from 0 to 1; the tint is replaced by white. Switches the Standard
    /// shader to transparent blending at queue 3000.
    /// </summary>
    protected void MakeTransparent(float alpha)
    {
        Renderer entityRenderer = this.Entity.GetComponent<Renderer>();
        entityRenderer.material.shader = Shader.Find("Standard");
        entityRenderer.material.SetFloat("_Mode", 3.0f);
        entityRenderer.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        entityRenderer.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        entityRenderer.material.SetInt("_ZWrite", 0);
        entityRenderer.material.DisableKeyword("_ALPHATEST_ON");
        entityRenderer.material.EnableKeyword("_ALPHABLEND_ON");
        entityRenderer.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        entityRenderer.material.renderQueue = 3000;
        Color color = Color.white;
        color.a = alpha;
        entityRenderer.material.color = color;
    }
}
