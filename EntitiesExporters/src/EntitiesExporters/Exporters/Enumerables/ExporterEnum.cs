/*
 * Lists three exporter kinds, valued 0, 1 and 2 in declaration order.
 */
namespace EntitiesExporters.Exporters.Enumerables {
  public enum ExporterEnum {
    FbxExporter,
    BvhExporter,
    GLTFExporter,
  }
}
