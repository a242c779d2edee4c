/*
 * Registers AutoMapper with Autofac. A single MapperConfiguration that maps LicenseAgent to
 * LicenseInfo is shared by the whole container, and every lifetime scope builds its own IMapper
 * from it.
 */
using System.Collections.Generic;
using System.Reflection;
using Autofac;
using AutoMapper;
using Vallalin.Common.ApiModels.Licensing;
using Vallalin.Common.Licensing;

namespace Vallalin.SharedLogic {
	public class AutoMapperModule : Autofac.Module {
		protected override void Load(ContainerBuilder builder) {
			builder.Register(context => new MapperConfiguration(cfg => {
						// A source Params with no entries is mapped as a new empty dictionary
						// rather than the source instance.
						cfg.CreateMap<LicenseAgent, LicenseInfo>()
						   .ForMember(x => x.Params, y => y.MapFrom(x => x.Params.Any() ? x.Params : new Dictionary<string, string>()));
					}))
					.AsSelf()
					.SingleInstance();

			// Depends on the singleton registration above, so each scope's mapper reuses the one
			// compiled configuration.
			builder
					.Register(context => context.Resolve<MapperConfiguration>().CreateMapper())
					.As<IMapper>()
					.InstancePerLifetimeScope();
		}
	}
}
