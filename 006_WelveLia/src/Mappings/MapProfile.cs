/*
 * Registers a Mapster rule that converts StorageFile into FileEntityViewModel, filling the view
 * model's Name from the file's Title.
 */
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using Mapster;

namespace WelveLia.Mappings;

public class MapProfile:IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<StorageFile, FileEntityViewModel>()
            .Map(dest=>dest.Name,src=>src.Title);
    }
}
