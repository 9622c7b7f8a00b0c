/*
 * Stand-in for the ambient occlusion image effect the game ships (Amplify Occlusion): the shared
 * apply material made with the effect's own apply shader, and the per-frame global constants it
 * records into its command buffer, with plain bodies that do the effect's visible part. Not the
 * effect.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class AmplifyOcclusionEffect : MonoBehaviour
{
    private static readonly int TemporalDirectionsId = Shader.PropertyToID("_AO_TemporalDirections");
    private static readonly int TemporalOffsetsId = Shader.PropertyToID("_AO_TemporalOffsets");

    /// <summary>Shared by every instance of the effect.</summary>
    private static Material m_applyOcclusionMat;
    private CommandBuffer m_commandBuffer;
    private int m_sampleStep;

    private void OnEnable()
    {
        if (m_applyOcclusionMat == null)
        {
            m_applyOcclusionMat = new Material(Shader.Find("Hidden/Amplify Occlusion/Apply")) { hideFlags = HideFlags.HideAndDontSave };
            m_applyOcclusionMat.SetFloat(TemporalDirectionsId, 0f);
            m_applyOcclusionMat.SetFloat(TemporalOffsetsId, 0f);
        }
        if (m_commandBuffer == null) m_commandBuffer = new CommandBuffer { name = "AmplifyOcclusion" };
    }

    /// <summary>Each frame, before the camera renders: the frame's constants, recorded anew.</summary>
    private void OnPreRender()
    {
        if (m_commandBuffer == null) return;
        m_commandBuffer.Clear();
        UpdateGlobalShaderConstants_AmbientOcclusion(m_commandBuffer, GetComponent<Camera>());
        m_sampleStep++;
    }

    /// <summary>The temporal sampling rotation and offset, stepping each frame.</summary>
    private void UpdateGlobalShaderConstants_AmbientOcclusion(CommandBuffer cb, Camera aCamera)
    {
        cb.SetGlobalFloat(TemporalDirectionsId, m_sampleStep % 6 / 6f);
        cb.SetGlobalFloat(TemporalOffsetsId, m_sampleStep % 4 / 4f);
    }
}
