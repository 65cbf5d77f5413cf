create table MetaTranslation
(
    Name nvarchar(450) not null,
    ruName nvarchar(4000),
    enName nvarchar(4000)
);
