/*
 * Not-found exception whose Russian-language message includes the template id.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class RegulationTemplateNotFoundException(Guid id) : EvvivioObjectNotFoundException($"Шаблон регламента {id} не найден");
