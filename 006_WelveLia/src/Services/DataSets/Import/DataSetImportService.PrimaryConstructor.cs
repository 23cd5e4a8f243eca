/*
 * Declares the data set import service, which takes five collaborators through a primary
 * constructor and stores each in a readonly field.
 */
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS.FileOhsTables;

namespace WelveLia.Services.DataSets.Import;

public class DataSetImportService(
	IFileTableSpecifier fileTableSpecifier,
	IDataSetService dataSetService,
	IRelationshipsService relationshipsService,
	IUserRepositories userRepository,
	IDataSetFieldService dataSetFieldService) : IDataSetImportService
{
	/// <summary>
	/// Copying the primary-constructor parameters into readonly fields keeps them from being
	/// reassigned after construction; the parameters themselves stay mutable.
	/// </summary>
	private readonly IFileTableSpecifier _fileTableSpecifier = fileTableSpecifier;
	private readonly IDataSetService _dataSetService = dataSetService;
	private readonly IRelationshipsService _relationshipsService = relationshipsService;
	private readonly IUserRepositories _userRepository = userRepository;
	private readonly IDataSetFieldService _dataSetFieldService = dataSetFieldService;
}
