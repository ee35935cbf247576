-- Stand-in for the database of the main dental application, which fills it and is not rebuilt
-- here: the tables this tool reads and three jobs. Job 1 repeats a dependent; job 2 repeats one
-- and holds a dependent (Note, with a child) that src/config/workparams.xml no longer has; job 3
-- is clean.
CREATE TABLE Treatment (treatment_id INTEGER PRIMARY KEY, date TEXT, practice_name TEXT, patient_name TEXT, project_name TEXT, work_params_info TEXT);
CREATE TABLE ToothWork (id INTEGER PRIMARY KEY, treatment_id INTEGER, work_type TEXT, material TEXT);
CREATE TABLE ToothWorkParameters (id INTEGER PRIMARY KEY, toothWork_id INTEGER, parameter_string TEXT);
CREATE TABLE TextualToothWorkParameter (id INTEGER PRIMARY KEY, value_string TEXT);
CREATE TABLE DependentToothWorkParameters (id INTEGER PRIMARY KEY, parent_param_id INTEGER, dep_param_string TEXT, dep_param_value TEXT);

INSERT INTO Treatment VALUES (1, '2017-03-01', 'Smile Dental', 'Anna Berg', 'job-1', 'workparams.xml'),
  (2, '2017-03-02', 'Smile Dental', 'Tom Weber', 'job-2', 'workparams.xml'),
  (3, '2017-03-03', 'Praxis Nord', 'Eva Lang', 'job-3', 'workparams.xml');
INSERT INTO ToothWork VALUES (1, 1, 'Crown', 'Zirconia'), (2, 2, 'Crown', 'Zirconia'), (3, 3, 'Crown', 'Zirconia');
INSERT INTO ToothWorkParameters VALUES (1, 1, 'Margin'), (2, 2, 'Margin'), (3, 2, 'Shade'), (4, 3, 'Margin');
INSERT INTO TextualToothWorkParameter VALUES (1, 'Chamfer'), (2, 'Chamfer'), (3, 'A2'), (4, 'Chamfer');
INSERT INTO DependentToothWorkParameters VALUES (1, 1, 'Depth', '0.5'), (2, 1, 'Depth', '0.5'),
  (3, 2, 'Depth', '1.0'), (4, 2, 'Depth', '1.0'), (5, 2, 'Note', 'patient''s wish'), (6, 2, 'Note.Color', 'A1'),
  (7, 4, 'Depth', '0.5'), (8, 4, 'Depth.Bevel', 'No');
