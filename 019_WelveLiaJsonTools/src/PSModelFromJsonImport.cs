using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using System.Text.Json;

namespace WelveLia.JsonTools
{
	/// <summary>
	/// Объект класса создает объекты моделей из json с расширением pmm
	/// </summary>
	public class PSModelFromJsonImport : IImport
	{
		const string PMM_EXTENSION = ".pmm";
		const string XML_EXTENSION = ".xml";

		#region Методы
		/// <summary>
		/// Создает модели из файла
		/// </summary>
		/// <param name="filePath">Путь к файлу</param>
		/// <returns>Возвращает модели из файла в формате PSImportModel</returns>
		public object ReadAndProcessFile(string filePath)
		{
			// Disposed only after GetImportModel returns, when the model is fully read.
			using var stream = ReadFile(filePath);

			return GetImportModel(stream, false);

		}

		public static Stream ReadFile(string filePath) 
		{
			if (!Path.Exists(filePath))
				throw new Exception($"Файл {filePath} - не найден");

			// The comparison is case-sensitive, so ".PMM" is rejected.
			if (Path.GetExtension(filePath) != PMM_EXTENSION)
				throw new Exception($"Формат файла {Path.GetExtension(filePath)} не поддерживается");

			var stream = File.Open(filePath, FileMode.Open, FileAccess.Read);
			
			return stream;
		}
		
		/// <summary>
		/// Создает модели из потока
		/// </summary>
		/// <param name="data">Поток</param>
		/// <returns>Возвращает модели из потока в формате PSImportModel</returns>
		public PSImportModel GetImportModel(Stream data, bool importChildMap = false)
		{
			try
			{
				var modelFile = JsonSerializer.Deserialize<PSImportModel>(data);

				if (modelFile == null)
					throw new Exception("Invalid model");

				foreach (var m in modelFile!.Maps)
				{
					// Layout runs only when every node sits at the origin, so a single already
					// placed node keeps the whole map's coordinates.
					if (m.Nodes.All(p => p.X == 0 && p.Y == 0))
					{
						NodePlacer.ArrangeNodes(m.Nodes);
					}
				}

				return modelFile;
			}
			catch (JsonException ex)
			{
				Console.WriteLine("Ошибка десериализации JSON: " + ex.Message);
				// Only malformed JSON yields null; a JSON null literal throws the exception above
				// instead.
				return null;
			}
		}
		#endregion
	}
}
